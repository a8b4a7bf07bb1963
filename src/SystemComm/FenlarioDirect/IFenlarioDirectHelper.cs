/*
 * Single check reporting, as a bool, whether FenlarioDirect is installed.
 */
namespace talrivan.SystemComm.FenlarioDirect
{
	public interface IFenlarioDirectHelper
	{
		bool IsFenlarioDirectInstalled();
	}
}
