/*
 * Holds one token string per stored row, the token itself being the key and limited to 200
 * characters.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace VelreRia
{
	public class AndroidFirebaseTokenCollection
	{
		public AndroidFirebaseTokenCollection() { }

		public AndroidFirebaseTokenCollection(string Token)
		{
			this.Token = Token;
		}

		[DataMember]
		[Key]
		[MaxLength(200)]
		public string Token { get; set; }
	}
}
