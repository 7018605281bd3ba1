// Stand-in for the protector's start-up call: it decodes and fills in nothing, so no licence matches.
namespace Bootstrap
{
	public static class ResourceLoader
	{
		public static void bm0YwCtob() { }
	}
}
