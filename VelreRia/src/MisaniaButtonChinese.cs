/*
 * Holds a Chinese-language name and description for one button, linked by MisaniaButtonId and
 * gathered in that button's MisaniaButtonChinese collection, and serialized by data contract like
 * its owner.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing.Imaging;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using RenriVel;
using System.Web;

namespace VelreRia
{
	[DataContract(IsReference = true)]
	public class MisaniaButtonChinese : INotifyPropertyChanged
	{
		/// <summary>
		/// This is the record's own key, separate from MisaniaButtonId, which points to the owning
		/// button.
		/// </summary>
		[DataMember]
		public int MisaniaButtonChineseId { get; set; }

		/// <summary>
		/// This is the id of the MisaniaButton that owns this Chinese name and description.
		/// </summary>
		[DataMember]
		public int MisaniaButtonId { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		private void FirePropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		public MisaniaButtonChinese() { }
	}
}
