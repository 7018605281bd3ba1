// Stand-in for the protector's start-up call: it decodes nothing, so no licence matches.
namespace Bootstrap
{
	public static class ResourceLoader
	{
		public static void bm0YwCtob() { }
	}
}
