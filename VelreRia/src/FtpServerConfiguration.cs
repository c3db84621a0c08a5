using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace VelreRia
{
    /// <summary>
    /// Ftp server configuration. Cosists login and password for connection.
    /// </summary>
    public class FtpServerConfiguration
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public FtpServerConfiguration()
        {

        }

        /// <summary>
        /// The name ServerId matches no Entity Framework key convention for this class, so [Key] is
        /// what makes it the primary key.
        /// </summary>
        [DataMember]
        [Key]
        public int ServerId { get; set; }

        [DataMember]
        public string Login { get; set; }

        public string Password { get; set; }

        public string ServerAddress { get; set; }
    }
}
