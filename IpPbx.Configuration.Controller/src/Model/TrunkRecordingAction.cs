/*
 * Trunk recording actions: None is 0 and UploadFromSourceFolder is 1.
 */
namespace IpPbx.Configuration.Controller.Model
{
	public enum TrunkRecordingAction
	{
		None = 0,
		UploadFromSourceFolder = 1
	};
}
