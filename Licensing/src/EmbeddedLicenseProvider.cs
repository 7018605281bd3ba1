/*
 * Static initialization for the license provider: one loader call runs first, then each static
 * field gets its starting value, namely two plain objects, two empty sorted lists, zero-filled
 * byte buffers, empty strings and false flags.
 */
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Licensing
{
	[DesignTimeVisible(false)]
	internal partial class EmbeddedLicenseProvider : LicenseProvider
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		static EmbeddedLicenseProvider()
		{
			// Runs before any field below is assigned.
			Bootstrap.ResourceLoader.bm0YwCtob();
			VKZomyB4Et = new object();
			SSfoomFuDl = new object();
			ay = new SortedList();
			az = new SortedList();
			ba = new byte[0];
			fmToLQ5Afi = new byte[32];
			ryKoGEwyWr = new byte[16];
			bUxoxBdhs8 = "";
			// The only field here set to null rather than to an empty or new value.
			ThJo9XgC5S = null;
			DGDoujYbEI = "";
			qSToF3sCgQ = "";
			PKyofF43Ou = "";
			bb = false;
			gAtolkWh2c = "";
			QF9o0qPmQp = false;
			nEnoMmD9MP = "";
			ft7oB015Q2 = false;
			spGogehDix = "";
			UXEohSjHHo = false;
			ojMoVtiaaB = "";
			tV4oSd6EKq = false;
			Pc4oUDuRm7 = "";
			UGJoKMMObh = false;
		}
	}
}
