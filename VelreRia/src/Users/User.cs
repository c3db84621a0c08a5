/*
 * Describes an application user and converts between the stored and usable forms of its data.
 * Access rights are kept as a JSON string behind a property that deserializes on each read and
 * serializes on each write. The icon is kept as raw bytes and turned into a WPF image or a Base64
 * string on demand. The password goes through StringCipher with a caller-supplied passphrase, and
 * UpdateUser copies the editable profile from another instance onto this one.
 */
using RenriVel;
using ELLEVIOUtils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;

namespace VelreRia.Users
{
    public class User
    {
        /// <summary>
        /// Id as Primary Key
        /// </summary>
        [DataMember]
        public int UserId { get; set; }

        /// <summary>
        /// Username
        /// </summary>
        [DataMember]
        public string Username { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Last Login
        /// </summary>
        [DataMember]
        public DateTime LastLogin { get; set; }

        /// <summary>
        /// Group Access Rights String
        /// </summary>
        [DataMember]
        public string UserAccessRightsString { get; set; }

        /// <summary>
        /// Group Access Rights
        /// </summary>
        [NotMapped]
        public ICollection<AccessRights> UserAccessRights
        {
            // Each read deserializes the string anew, so changing the returned collection does not
            // touch UserAccessRightsString; assign the collection back to store a change.
            get
            {
                return JsonHelper.DeserializeObject<ICollection<AccessRights>>(UserAccessRightsString);
            }
            set
            {
                // This setter is the only path through which the rights collection reaches the
                // string, which stays the persisted form since this property is NotMapped.
                UserAccessRightsString = JsonHelper.SerializeObject<ICollection<AccessRights>>(value);
            }
        }

        /// <summary>
        /// First Name
        /// </summary>
        [DataMember]
        public string FirstName { get; set; }

        /// <summary>
        /// Last Name
        /// </summary>
        [DataMember]
        public string LastName { get; set; }

        /// <summary>
        /// Is Male
        /// </summary>
        [DataMember]
        public bool IsMale { get; set; }

        /// <summary>
        /// Email
        /// </summary>
        [DataMember]
        public string Email { get; set; }

        /// <summary>
        /// Company Name
        /// </summary>
        [DataMember]
        public string CompanyName { get; set; }

        /// <summary>
        /// Position
        /// </summary>
        [DataMember]
        public string Position { get; set; }

        /// <summary>
        /// Responsibilities
        /// </summary>
        [DataMember]
        public string Responsibilities { get; set; }

        /// <summary>
        /// Comments
        /// </summary>
        [DataMember]
        public string Comments { get; set; }

        /// <summary>
        /// Icon Image
        /// </summary>
        [DataMember]
        public byte[] IconBytes { get; set; }

        /// <summary>
        /// Icon Image
        /// </summary>
        [NotMapped]
        public BitmapImage UserIcon
        {
            get
            {
                try
                {
                    // Null bytes give null; bytes that are not a readable image make the Bitmap
                    // constructor throw, and the catch below also gives null.
                    if (IconBytes != null)
                    {
                        // The bitmap is built from a stream that stays open while the bitmap is used,
                        // and it is then drawn into a separate PNG stream.
                        using (var ms = new MemoryStream(IconBytes))
                        using (Bitmap icon = new Bitmap(ms))
                        {

                        // Pure white pixels become transparent, and saving as PNG keeps that
                        // transparency in the result.
                        icon.MakeTransparent(System.Drawing.Color.White);
                        using (var stream = new MemoryStream())
                        {
                            icon.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            // Save leaves the position at the end; without rewinding, the
                            // BitmapImage would read nothing.
                            stream.Position = 0;

                            BitmapImage b = new BitmapImage();
                            b.BeginInit();
                            b.StreamSource = stream;
                            // OnLoad decodes the whole image during EndInit, so the returned
                            // BitmapImage keeps working after the using blocks dispose both
                            // streams.
                            b.CacheOption = BitmapCacheOption.OnLoad;
                            b.EndInit();

                            return b;
                        }
                        }
                    }
                }
                catch (Exception ex)
                {
                }

                return null;
            }
        }

        /// <summary>
        /// IconFileName
        /// </summary>
        [DataMember]
        public string IconFileName { get; set; }

        /// <summary>
        /// Get IconBytes as String
        /// </summary>
        [NotMapped]
        public string IconBytesString
        {
            get
            {
                if (IconBytes != null)
                {
                    // Base64 of the raw icon bytes; a null icon gives an empty string, not null.
                    return Convert.ToBase64String(IconBytes);
                }

                return string.Empty;
            }
        }

        #region Tests

        /// <summary>
        /// Source IR Tests
        /// </summary>
        [JsonIgnore]
        [DataMember]
        public virtual ICollection<AudioTesting.AudioTest> AudioTestsList { get; set; }

        #endregion

        #region Statistics

        /// <summary>
        /// Reports
        /// </summary>
        [JsonIgnore]
        [DataMember]
        public virtual ICollection<Statistics.ELLEVIOWeeklyReport> ReportsList { get; set; }

        #endregion

        /// <summary>
        /// VelreRia.Users Constructor.
        /// </summary>
        public User()
        {
            // Setting UserAccessRights to an empty list means UserAccessRightsString holds that
            // list's JSON form rather than null.
            IsMale = true;
            CompanyName = "ELLEVIO Corporation";
            UserAccessRights = new List<AccessRights>();
            AudioTestsList = null;
        }

        /// <summary>
        /// VelreRia.Users Constructor.
        /// </summary>
        public User(string username, string password, ICollection<AccessRights> userAccessRights,
            string firstName, string lastName, bool isMale, string email,
            string companyName, string position, string responsibilities, string comments)
        {
            this.Username = username;
            // Stored as given, not passed through StringCipher; SetPassword does that.
            this.Password = password;
            this.UserAccessRights = userAccessRights;
            this.FirstName = firstName;
            this.LastName = lastName;
            this.IsMale = isMale;
            this.Email = email;
            this.CompanyName = companyName;
            this.Position = position;
            this.Responsibilities = responsibilities;
            this.Comments = comments;
        }

        /// <summary>
        /// Copies the profile, password and icon from the given user; UserId, LastLogin and the
        /// test and report collections stay as they are.
        /// </summary>
        public void UpdateUser(User user)
        {
            this.Username = user.Username;
            this.Password = user.Password;
            // Goes through the JSON property on both sides: the other user's string is
            // deserialized and then serialized into this user's string.
            this.UserAccessRights = user.UserAccessRights;
            this.FirstName = user.FirstName;
            this.LastName = user.LastName;
            this.IsMale = user.IsMale;
            this.Email = user.Email;
            this.CompanyName = user.CompanyName;
            this.Position = user.Position;
            this.Responsibilities = user.Responsibilities;
            this.Comments = user.Comments;
            this.IconBytes = user.IconBytes;
            this.IconFileName = user.IconFileName;
        }

        public string GetPassword(string passPhrase)
        {
            // Hands the stored Password and the passphrase to StringCipher.Decrypt, the
            // counterpart of the Encrypt call in SetPassword.
            return RenriVel.StringCipher.Decrypt(this.Password, passPhrase);
        }

        public void SetPassword(string password, string passPhrase)
        {
            // Password then holds the Encrypt output rather than the text given.
            this.Password = RenriVel.StringCipher.Encrypt(password, passPhrase);
        }
    }
}
