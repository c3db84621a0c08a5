/*
 * Models a button record carried by data contract and partly mapped to storage, with a name, a
 * description, an optional text field and icon bytes. Icon bytes come from a constructor or from
 * an uploaded file through SaveIconFile. The two read-only properties turn those bytes into a WPF
 * image with white made transparent, or into a Base64 string. Members marked NotMapped hold view
 * state, and of these only IsTextFieldEnabled raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using RenriVel;
using System.Web;

namespace VelreRia
{
	/// <summary>
	/// IsReference keeps object identity during serialization, so a button reached through several
	/// related records is written once.
	/// </summary>
	[DataContract(IsReference = true)]
	public class MisaniaButton : INotifyPropertyChanged
	{
		[DataMember]
		public int MisaniaButtonId { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public bool IsSupportsTextField { get; set; }

		[DataMember]
		public bool IsDefault { get; set; }

		[DataMember]
		public byte[] IconBytes { get; set; }

		[NotMapped]
		public string VisibleName { get; set; }

		/// <summary>
		/// Each read decodes the bytes again and returns a new image, so callers that read it often
		/// should keep the result.
		/// </summary>
		[NotMapped]
		public BitmapImage MisaniaButtonIcon
		{
			get
			{
				try
				{
					if (IconBytes != null)
					{
						Bitmap bitmap = null;
						using (var ms = new MemoryStream(IconBytes))
						using (var source = new Bitmap(ms))
						{
							// Copying into a new Bitmap frees the image from the memory stream,
							// which GDI+ would otherwise need to stay open, so both can be
							// disposed here.
							bitmap = new Bitmap(source);
						}

						// Pure white pixels become transparent, which removes a white icon
						// background.
						bitmap.MakeTransparent(System.Drawing.Color.White);

						using (bitmap)
						using (var ms = new MemoryStream())
						{
							bitmap.Save(ms, ImageFormat.Png);
							ms.Position = 0;

							var bitmapImage = new BitmapImage();
							bitmapImage.BeginInit();
							bitmapImage.StreamSource = ms;
							// OnLoad makes EndInit read the whole stream at once, so the image
							// still works after the using block disposes the stream and the
							// bitmap.
							bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
							bitmapImage.EndInit();

							return bitmapImage;
						}
					}
				}
				catch (Exception ex)
				{
					// Failures such as bytes that are not an image are logged, and the getter then
					// returns null instead of throwing.
					LogWriter.Error("DeviceModel DeviceIcon: Exception. Message = " + ex.Message + "; StackTrace = " + ex.StackTrace);
				}

				return null;
			}
		}

		[DataMember]
		public string IconFileName { get; set; }

		/// <summary>
		/// Returns an empty string for null bytes; for the bytes 1, 2, 3 it returns "AQID".
		/// </summary>
		[NotMapped]
		public string IconBytesString
		{
			get
			{
				if (IconBytes != null)
				{
					return Convert.ToBase64String(IconBytes);
				}

				return String.Empty;
			}
		}

		[DataMember]
		public string TextField { get; set; }

		[NotMapped]
		public bool IsSelected { get; set; }

		[NotMapped]
		public bool IsEnabled { get; set; }

		[NotMapped]
		public bool IsOnlyNumbersTextField { get; set; }

		[NotMapped]
		private bool _IsTextFieldEnabled;
		[NotMapped]
		public bool IsTextFieldEnabled
		{
			get
			{
				return _IsTextFieldEnabled;
			}
			set
			{
				_IsTextFieldEnabled = value;
				// The event is raised even when the new value equals the old one.
				FirePropertyChanged("IsTextFieldEnabled");
			}
		}

		[DataMember]
		public virtual ICollection<DeviceSettings> DeviceSettings { get; set; }

		[DataMember]
		public virtual ICollection<MisaniaButtonChinese> MisaniaButtonChinese { get; set; }

		public MisaniaButton() { }

		/// <summary>
		/// MisaniaButtonId stays 0 and IconFileName stays null.
		/// </summary>
		public MisaniaButton(string name, string description, bool isSupportsTextField, byte[] iconBytes, bool isDefault = false)
		{
			Name = name;
			Description = description;
			IsSupportsTextField = isSupportsTextField;
			IsDefault = isDefault;
			IconBytes = iconBytes;
		}

		public MisaniaButton(int misaniaButtonId, string name, string description, bool isSupportsTextField, byte[] iconBytes, bool isDefault, string iconFileName)
		{
			MisaniaButtonId = misaniaButtonId;
			Name = name;
			Description = description;
			IsSupportsTextField = isSupportsTextField;
			IsDefault = isDefault;
			IconBytes = iconBytes;
			IconFileName = iconFileName;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void FirePropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// A null file leaves IconFileName and IconBytes unchanged. Errors are logged and rethrown.
		/// </summary>
		public void SaveIconFile(HttpPostedFileBase iconFile)
		{
			LogWriter.Trace("Entering..");

			try
			{
				if (iconFile != null)
				{
					using (var memoryStream = new MemoryStream())
					{
						// Copies from the stream's current position to its end, so the upload
						// replaces any earlier icon bytes.
						iconFile.InputStream.CopyTo(memoryStream);
						IconBytes = memoryStream.ToArray();
					}

					IconFileName = iconFile.FileName;
					LogWriter.Debug("IconFileName = " + IconFileName);
				}
				else
				{
					LogWriter.Warn("iconFile is null");
				}
			}
			catch (Exception ex)
			{
				LogWriter.Error(LogWriter.GetExceptionString(ex));
				throw;
			}

			LogWriter.Trace("Exiting.");
		}
	}
}
