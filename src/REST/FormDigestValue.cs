using System;

namespace O365Comm.REST {
	/// <summary>
	/// Value for the X-RequestDigest HTTP header used in SharePoint POST and GET requests
	/// </summary>
	internal class FormDigestValue {
		/// <summary>
		/// Gets the whole original value from which other members of this class are derived
		/// </summary>
		public string Original { get; set; }

		/// <summary>
		/// Gets the hash part of the full X-RequestDigest value
		/// </summary>
		public string Hash { get; set; }

		/// <summary>
		/// Gets the expiration date of the digest
		/// </summary>
		public DateTime ExpiresOn { get; set; }

		/// <summary>
		/// Indicates whether the X-RequestDigest has expired according to the information returned from the remote server
		/// </summary>
		/// <remarks>
		/// Note that this does not guarantee that the digest has not expired because the clock on the client computer may not be correct.
		/// </remarks>
		public bool HasExpired {
			get {
				return (this.ExpiresOn < DateTime.Now);
			}
		}

		/// <summary>
		/// Constructs a X-RequestDigest structure
		/// </summary>
		/// <param name="formDigestValue">Value returned the remote server</param>
		/// <param name="seconds">Seconds in validity</param>
		public FormDigestValue(string formDigestValue, string seconds = "1800") {
			this.Original = formDigestValue;

			// Expects "hash,timestamp"; with no comma IndexOf returns -1 and Substring(0, -1)
			// throws ArgumentOutOfRangeException, as does a null value.
			int iComma = formDigestValue.IndexOf(',');
			this.Hash = formDigestValue.Substring(0, iComma);
			var now = DateTime.Now;

			// A parsed time later than now is ignored and now is used instead, so the digest is
			// never treated as issued in the future.
			if (DateTime.TryParse(formDigestValue.Substring(iComma + 1), out var expiresOn) && expiresOn <= now) {
				this.ExpiresOn = expiresOn;
			} else {
				this.ExpiresOn = now;
			}

			int iSeconds = 0;
			// NumberStyles.None rejects signs and spaces, so "-5" or " 30" after Trim fails and
			// falls back to 1800 seconds.
			if (string.IsNullOrEmpty(seconds) || !int.TryParse(seconds.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out iSeconds)) {
				iSeconds = 1800;
			}
			this.ExpiresOn = this.ExpiresOn.AddSeconds(iSeconds);

			// If the server time plus validity is already past, for example issued an hour ago
			// with 1800 seconds, the full validity is counted from now instead.
			if (this.ExpiresOn < now) {
				this.ExpiresOn = now.AddSeconds(iSeconds);
			}
		}

		/// <summary>
		/// Returns the original value
		/// </summary>
		public override string ToString() {
			return this.Original;
		}
	}
}
