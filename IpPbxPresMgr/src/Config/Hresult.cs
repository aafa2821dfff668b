/*
 * Exposes two standard COM failure HRESULTs as negative signed ints.
 */
namespace IpPbxPresMgr.Config
{
	class Hresult
	{
		public static int E_FAIL
		{
			get { return unchecked((int)0x80004005); }
		}

		public static int E_INVALIDARG
		{
			get { return unchecked((int)0x80070057); }
		}
	}
}
