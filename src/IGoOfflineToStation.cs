using System.Threading.Tasks;

namespace ValleTia.Transfer
{
	/// <summary>
	/// Steps for moving the transfer into an offline simulation station.
	/// </summary>
	public interface IGoOfflineToStation
	{
		void EnsureStation();
		/// <summary>
		/// Returns the system id that SyncToStation takes.
		/// </summary>
		Task<string> StartStationController(string systemPath);
		Task SyncToStation(string systemId);
	}
}
