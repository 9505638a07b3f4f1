/*
 * Holds one static WatermarkControl reference that any class in the namespace can reach.
 */
namespace briteza
{
	public static class GlobalDef
	{
		public static WatermarkControl hWatermarkStudioXML;
	}
}
