/*
 * Holds one shared static setting, UpdateCheckInterval, which starts at 12.
 */
namespace MenuOrderAdmin.Business
{
	public class MenuOrderGlobals
	{
		public static int UpdateCheckInterval = 12;
	}
}
