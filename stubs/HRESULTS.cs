// Stand-in for the OPC library's HRESULTS, which can't be had here: the codes that DAGroup
// and the stand-in server in this folder use.
namespace OPC
{
	public class HRESULTS
	{
		public const int E_FAIL = unchecked((int)0x80004005);
		/// <summary>No server is registered under the name given to Connect.</summary>
		public const int CO_E_CLASSSTRING = unchecked((int)0x800401F3);
		public const int OPC_E_INVALIDHANDLE = unchecked((int)0xC0040001);
		public const int OPC_E_BADTYPE = unchecked((int)0xC0040004);
		public const int OPC_E_UNKNOWNITEMID = unchecked((int)0xC0040007);
		public const int OPC_E_DUPLICATENAME = unchecked((int)0xC004000C);

		public static bool Failed(int hresult) { return hresult < 0; }
	}
}
