/*
 * Declares a class with no fields and a constructor that does nothing.
 */
namespace com.intermec.SmartSystem
{
	class BridgeMib
	{
		public BridgeMib()
		{
		}
	}
}
