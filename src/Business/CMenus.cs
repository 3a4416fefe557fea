/*
 * A list of CMenu entries plus two short increments, both starting at zero.
 */
namespace MenuOrderAdmin.Business
{
	public class CMenus : System.Collections.Generic.List<CMenu>
	{
		public CMenus()
		{
			IncrementX = 0;
			IncrementY = 0;
		}

		public short IncrementX { get; set; }

		public short IncrementY { get; set; }

	}
}
