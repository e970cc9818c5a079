/*
 * Declares a class with no members beyond an empty constructor.
 */
namespace QUANEVIK.ZALDETOR.Drawing
{
	public class DrawingStuff
	{
		public DrawingStuff()
		{
		}
	}
}
