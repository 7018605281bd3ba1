/*
 * Grants a license only when the key saved in the license context, encoded as UTF-8, equals the
 * stored byte array ba byte for byte, and returns a KeyLicense that simply carries that key.
 * Otherwise it throws LicenseException or returns null, as allowExceptions asks.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Licensing
{
	partial class EmbeddedLicenseProvider
	{
		static object VKZomyB4Et, SSfoomFuDl;
		static SortedList ay, az;
		static byte[] ba, fmToLQ5Afi, ryKoGEwyWr;
		static string bUxoxBdhs8, ThJo9XgC5S, DGDoujYbEI, qSToF3sCgQ, PKyofF43Ou, gAtolkWh2c, nEnoMmD9MP, spGogehDix, ojMoVtiaaB, Pc4oUDuRm7;
		static bool bb, QF9o0qPmQp, ft7oB015Q2, UXEohSjHHo, tV4oSd6EKq, UGJoKMMObh;

		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			string sKey = context.GetSavedLicenseKey(type, null);
			// An empty ba never matches, so no saved key is accepted then, and a null saved key
			// always falls through to refusal.
			if (sKey != null && ba.Length > 0 && Encoding.UTF8.GetBytes(sKey).SequenceEqual(ba))
				return new KeyLicense(sKey);
			if (allowExceptions)
				throw new LicenseException(type, this);
			return null;
		}

		sealed class KeyLicense : License
		{
			public KeyLicense(string sKey) { LicenseKey = sKey; }
			public override string LicenseKey { get; }
			public override void Dispose() { }
		}
	}
}
