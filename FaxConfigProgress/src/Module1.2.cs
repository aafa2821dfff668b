/*
 * Helpers that work on native object layouts through raw pointers and fixed byte offsets. Factory
 * methods allocate fixed-size blocks for the wizard page classes and run their constructors,
 * freeing the block only if a constructor throws. The _bstr_t helpers build, replace and release
 * string data blocks, raising an error when an allocation fails. GCHandle helpers keep a managed
 * object reachable from a native struct by storing the handle as a 32-bit int in its first word;
 * an alloc helper must run before the get and set helpers, and the free helper must run last. The
 * rest are small field setters, forwarders and Win32 file wrappers.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
  /// <summary>
  /// Compared in cch so that a WM_KEYDOWN for the F5 key triggers cce before the message goes on to
  /// normal dialog processing.
  /// </summary>
  private const int WmKeyDown = 0x0100;
  private const int VkF5 = 0x74;

  /// <summary>
  /// Moves an 8-byte pair from c to the end of a buffer whose end pointer is the int at offset 4 of
  /// b. It writes both words at that end, zeroes both words of c so the pair has a single owner,
  /// then advances the end by 8. For example, an end of 0x1000 receives the pair at 0x1000–0x1007
  /// and becomes 0x1008. No bound is checked here, so the caller must ensure room for 8 more bytes.
  /// </summary>
  internal static unsafe void byu(std.ge* b, std.fw* c)
  {
    std.fw* last = (std.fw*) *(int*) ((byte*) b + 4);
    *(int*) last = 0;
    *(int*) ((byte*) last + 4) = 0;
    *(int*) last = *(int*) c;
    *(int*) ((byte*) last + 4) = *(int*) ((byte*) c + 4);
    *(int*) c = 0;
    *(int*) ((byte*) c + 4) = 0;
    *(int*) ((byte*) b + 4) = *(int*) ((byte*) b + 4) + 8;
  }

  /// <summary>
  /// Returns a fixed feature id without reading b; bzc does the same with its own id.
  /// </summary>
  internal static unsafe utils.FeatureId byy(utils.FeatureADAM* b) => utils.FeatureId.ADAM;

  internal static unsafe utils.FeatureId bzc(utils.FeatureADAMTools* b) => utils.FeatureId.ADAMTools;

  /// <summary>
  /// Passes the word at offset 4 to bvv only when it is non-zero, so an empty slot does nothing.
  /// The field is not reset afterward.
  /// </summary>
  internal static unsafe void bzd(std.gg* b)
  {
    uint data = (uint) *(int*) ((byte*) b + 4);
    if (data != 0U)
      bvv(data);
  }

  /// <summary>
  /// Returns an interior pointer 4 bytes into the manager, not a copy, so writes through it change
  /// the manager itself.
  /// </summary>
  internal static unsafe std.bc* bzm(utils.ServerManager* b) => (std.bc*) ((byte*) b + 4);

  internal static unsafe void bzr(CInfoDlg* b) => dwd((CDialog*) b);

  internal static unsafe AFX_MSGMAP* bzt(CInfoDlg* b) => bzu();

  /// <summary>
  /// Calls dzk with 0 only while the byte at offset 176 is zero. wParam and lParam are not read,
  /// and the result is 0 on every path.
  /// </summary>
  internal static unsafe int caa(CInfoDlg* b, uint wParam, int lParam)
  {
    if (*((byte*) b + 176) == (byte) 0)
      dzk((CWnd*) b, 0);
    return 0;
  }

  internal static unsafe void cad(utils.Shell* b)
  {
  }

  internal static unsafe void cae(utils.CommandLauncher* b)
  {
  }

  /// <summary>
  /// Reads the 32-bit field at offset 1644 of the shell object.
  /// </summary>
  internal static unsafe uint cai(utils.Shell* b) => (uint) *(int*) ((byte*) b + 1644);

  /// <summary>
  /// Registers cam with _atexit_m so it runs when the module shuts down.
  /// </summary>
  internal static unsafe void cal() => _atexit_m((delegate*<void>) (&cam));

  /// <summary>
  /// Builds a 12-byte data block for a narrow string. Word 0 holds the converted string from dzo,
  /// word 4 is cleared and word 8 starts at 1. b's first word then points at the block.
  /// </summary>
  internal static unsafe _bstr_t* can(_bstr_t* b, sbyte* s)
  {
    // The flag is set on both normal paths, so the finally block frees the raw allocation only
    // when dzo throws before construction completes.
    _bstr_t.Data_t* dataTPtr = (_bstr_t.Data_t*) @new(12U);
    bool flag = false;
    _bstr_t.Data_t* result;
    try
    {
      if (dataTPtr != null)
      {
        *(int*) ((byte*) dataTPtr + 4) = 0;
        *(int*) ((byte*) dataTPtr + 8) = 1;
        *(int*) dataTPtr = (int) dzo(s);
        result = dataTPtr;
        flag = true;
      }
      else
      {
        result = (_bstr_t.Data_t*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        delete((void*) dataTPtr, 12U);
    }
    *(int*) b = (int) result;
    // A null block here means @new failed; _com_issue_error is raised with a fixed code after b
    // has already been set to null.
    if (result == null)
      _com_issue_error(-2147024882);
    return b;
  }

  /// <summary>
  /// Wide-string form of can: word 0 comes from SysAllocString instead of dzo.
  /// </summary>
  internal static unsafe _bstr_t* can(_bstr_t* b, char* s)
  {
    _bstr_t.Data_t* dataTPtr1 = (_bstr_t.Data_t*) @new(12U);
    bool flag = false;
    _bstr_t.Data_t* result;
    try
    {
      if (dataTPtr1 != null)
      {
        *(int*) ((byte*) dataTPtr1 + 4) = 0;
        *(int*) ((byte*) dataTPtr1 + 8) = 1;
        char* wideString = SysAllocString(s);
        *(int*) dataTPtr1 = (int) wideString;
        // A null result is only an error when s was non-null; a null source gives a block with a
        // null string and no error. If the error raised here leaves the try block, flag is still
        // false and the finally block frees the 12-byte block.
        if (wideString == null && s != null)
          _com_issue_error(-2147024882);
        result = dataTPtr1;
        flag = true;
      }
      else
      {
        result = (_bstr_t.Data_t*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        delete((void*) dataTPtr1, 12U);
    }
    *(int*) b = (int) result;
    if (result == null)
      _com_issue_error(-2147024882);
    return b;
  }

  /// <summary>
  /// Releases the data block through car and zeroes b's pointer, so a second call sees zero and
  /// does nothing.
  /// </summary>
  internal static unsafe void cao(_bstr_t* b)
  {
    uint num = (uint) *(int*) b;
    if (num != 0U)
    {
      car(num);
      *(int*) b = 0;
    }
  }

  /// <summary>
  /// Replaces b's data with a new block that caq builds from both b and s.
  /// </summary>
  internal static unsafe _bstr_t* cap(_bstr_t* b, _bstr_t* s)
  {
    _bstr_t.Data_t* result;
    _bstr_t.Data_t* dataTPtr = (_bstr_t.Data_t*) @new(12U);
    bool flag = false;
    try
    {
      if (dataTPtr != null)
      {
        // caq runs while b still holds its old block, so the old data is released only afterward
        // (below). Reversing that order would make caq read freed data.
        result = caq(dataTPtr, b, s);
        flag = true;
      }
      else
      {
        result = (_bstr_t.Data_t*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        delete((void*) dataTPtr, 12U);
    }
    // On allocation failure the error is raised before b is touched, so b keeps its old block.
    if (result == null)
      _com_issue_error(-2147024882);
    uint num = (uint) *(int*) b;
    if (num != 0U)
    {
      car(num);
      *(int*) b = 0;
    }
    *(int*) b = (int) result;
    return b;
  }

  /// <summary>
  /// Frees both strings held by a data block: word 0 through SysFreeString and word 4 through dvw.
  /// Each word is zeroed after it is freed, and zero words are skipped, so repeating the call frees
  /// nothing twice.
  /// </summary>
  internal static unsafe void cas(_bstr_t.Data_t* b)
  {
    uint num2;
    uint num1 = (uint) *(int*) b;
    if (num1 != 0U)
    {
      SysFreeString(num1);
      *(int*) b = 0;
    }
    num2 = (uint) *(int*) ((byte*) b + 4);
    if (num2 != 0U)
    {
      dvw(num2);
      *(int*) ((byte*) b + 4) = 0;
    }
  }

  /// <summary>
  /// Clears the variant in place through VariantClear, reinterpreting the _variant_t as its
  /// tagVARIANT layout.
  /// </summary>
  internal static unsafe void cat(_variant_t* b)
  {
    VariantClear((tagVARIANT*) b);
  }

  internal static unsafe void cbh(std.bk._Bxty* b)
  {
  }

  internal static unsafe void cbi(std.ds* b)
  {
  }

  /// <summary>
  /// Returns a fixed maximum element count without reading b.
  /// </summary>
  internal static unsafe uint cbj(std.bi* b) => 2147483646U;

  /// <summary>
  /// Allocates room for _Count 16-bit chars. Counts over int.MaxValue go to bkx before the
  /// multiply, so _Count * 2 fits in 32 bits (at most 4294967294).
  /// </summary>
  internal static unsafe char* cbl(std.bu* b, uint _Count)
  {
    if (_Count > (uint) int.MaxValue)
      bkx();
    uint num = _Count * 2U;
    void* memory;
    // Byte sizes of 4096 or more go to bky, smaller non-zero sizes go to @new, and zero returns
    // null. For example, _Count 2048 is 4096 bytes and goes to bky, while 2047 is 4094 bytes and
    // goes to @new.
    if (num >= 4096U)
      memory = bky(num);
    else if (num != 0U)
      memory = @new(num);
    else
      memory = null;
    return (char*) memory;
  }

  internal static unsafe void cbs(CUserBrowser* b, CDataExchange* pDX)
  {
  }

  internal static unsafe int cby(CUserBrowser* b) => dxo((CDialog*) b);

  /// <summary>
  /// Stores the user filter in the 32-bit field at offset 184 of the browser.
  /// </summary>
  internal static unsafe void cca(CUserBrowser* b, uint dwUserFilter)
  {
    *(int*) ((byte*) b + 184) = (int) dwUserFilter;
  }

  internal static unsafe AFX_MSGMAP* ccf(CUserBrowser* b) => ccg();

  internal static unsafe int cch(CUserBrowser* b, tagMSG* pMsg)
  {
    // Offsets 4 and 8 of the MSG are the message and wParam. On F5 keydown cce runs first, and the
    // message is still handed to dzp, whose result is returned, so the key is not consumed here.
    if (*(int*) ((byte*) pMsg + 4) == WmKeyDown && *(int*) ((byte*) pMsg + 8) == VkF5)
      cce(b);
    return dzp((CDialog*) b, pMsg);
  }

  /// <summary>
  /// Enumerator step: *dwEnum is the cursor. The cursor is compared with the count at offset 20;
  /// while it is below that count, it is also checked against the size at offset 8.
  /// </summary>
  internal static unsafe int ccl(CUserSelection* b, uint* dwEnum, ATL.dp* csResult)
  {
    int index;
    uint num;
    int found = 0;
    num = *dwEnum;
    // When the cursor has reached the count at offset 20, the method returns 0 and leaves csResult
    // and the cursor unchanged.
    if (num < (uint) *(int*) ((byte*) b + 20))
    {
      index = (int) num;
      // A cursor above int.MaxValue turns negative in the cast, and an index at or past the size
      // at offset 8 also fails here. Both cases throw instead of reading outside the pointer
      // array.
      if (index >= 0 && index < *(int*) ((byte*) b + 8))
      {
        // Copies the string at index from the array whose base pointer is at offset 4, with 4-byte
        // elements, then advances the cursor. For example, with a count of 3 and cursor 2, element
        // 2 is copied, the cursor becomes 3, and the next call returns 0.
        dwv(csResult, (ATL.dp*) ((byte*) *(int*) ((byte*) b + 4) + index * 4));
        *dwEnum = *dwEnum + 1;
        found = 1;
      }
      else
        AfxThrowInvalidArgException();
    }
    return found;
  }

  internal static unsafe void* ccq(char* fileName)
  {
    // Opens with read and write access, no sharing and CREATE_ALWAYS, so an existing file is
    // truncated. The handle is returned as is; on failure it is INVALID_HANDLE_VALUE, not null.
    return CreateFileW(fileName, 3221225472U, 0U, null, 2U, 128U, null);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool ccr(char* fileName) => DeleteFileW(fileName) == 1;

  /// <summary>
  /// Creates a CWizPageAccount in a 264-byte block through the constructor ccw and returns it as
  /// CObject. A null allocation yields null without raising anything.
  /// </summary>
  internal static unsafe CObject* cct()
  {
    CWizPageAccount* wizPageAccountPtr = (CWizPageAccount*) @new(264U);
    bool flag = false;
    CWizPageAccount* p;
    try
    {
      // The flag is set on both normal paths, so the finally block calls the unwind helper with
      // blz only when ccw throws, releasing the block before the exception continues.
      if (wizPageAccountPtr != null)
      {
        p = ccw(wizPageAccountPtr);
        flag = true;
      }
      else
      {
        p = (CWizPageAccount*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageAccountPtr);
    }
    return (CObject*) p;
  }

  /// <summary>
  /// Every runtime-class accessor of the wizard pages in this file returns the same bqk result.
  /// </summary>
  internal static unsafe CRuntimeClass* ccu() => Module1.bqk();

  internal static unsafe AFX_MSGMAP* cda(CWizPageAccount* b) => cdb();

  /// <summary>
  /// Same allocate-then-construct pattern as cct, for a 384-byte page built by cdx.
  /// </summary>
  internal static unsafe CObject* cdu()
  {
    CWizPageAdExtension* wizPageAdExtensionPtr = (CWizPageAdExtension*) @new(384U);
    bool flag = false;
    CWizPageAdExtension* p;
    try
    {
      if (wizPageAdExtensionPtr != null)
      {
        p = cdx(wizPageAdExtensionPtr);
        flag = true;
      }
      else
      {
        p = (CWizPageAdExtension*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageAdExtensionPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cdv() => Module1.bqk();

  internal static unsafe AFX_MSGMAP* ceb(CWizPageAdExtension* b) => cec();

  /// <summary>
  /// Same pattern with a 256-byte block and constructor cen.
  /// </summary>
  internal static unsafe CObject* cek()
  {
    CWizPageCAPIWarning* wizPageCapiWarningPtr = (CWizPageCAPIWarning*) @new(256U);
    bool flag = false;
    CWizPageCAPIWarning* p;
    try
    {
      if (wizPageCapiWarningPtr != null)
      {
        p = cen(wizPageCapiWarningPtr);
        flag = true;
      }
      else
      {
        p = (CWizPageCAPIWarning*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageCapiWarningPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cel() => Module1.bqk();

  /// <summary>
  /// Same pattern with a 264-byte block and constructor cez.
  /// </summary>
  internal static unsafe CObject* cew()
  {
    CWizPageConferenceMgr* wizPageConferenceMgrPtr = (CWizPageConferenceMgr*) @new(264U);
    bool flag = false;
    CWizPageConferenceMgr* p;
    try
    {
      if (wizPageConferenceMgrPtr != null)
      {
        p = cez(wizPageConferenceMgrPtr);
        flag = true;
      }
      else
      {
        p = (CWizPageConferenceMgr*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageConferenceMgrPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cex() => Module1.bqk();

  internal static unsafe AFX_MSGMAP* cfd(CWizPageConferenceMgr* b) => cfe();

  /// <summary>
  /// Same pattern with a 1688-byte block, the largest page allocated in this file, built by cfp.
  /// </summary>
  internal static unsafe CObject* cfm()
  {
    CWizPageDatabase* p = (CWizPageDatabase*) @new(1688U);
    bool flag1 = false;
    CWizPageDatabase* p2;
    try
    {
      if (p != null)
      {
        p2 = cfp(p);
        flag1 = true;
      }
      else
      {
        p2 = (CWizPageDatabase*) null;
        flag1 = true;
      }
    }
    finally
    {
      if (!flag1)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) p);
    }
    return (CObject*) p2;
  }

  internal static unsafe CRuntimeClass* cfn() => Module1.bqk();

  internal static unsafe AFX_MSGMAP* cft(CWizPageDatabase* b) => cfu();

  /// <summary>
  /// Reads the first word of b as a GCHandle and returns its target as a Thread. A null target
  /// returns null, and a target of another type throws in the cast. A zero word, as left by cgl,
  /// throws when converted to a GCHandle. cgj behaves the same way.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe System.Threading.Thread cgi(hj* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    return (System.Threading.Thread) gcHandle.Target;
  }

  [SecuritySafeCritical]
  internal static unsafe System.Threading.Thread cgj(hj* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    return (System.Threading.Thread) gcHandle.Target;
  }

  /// <summary>
  /// Changes only the handle's target; the stored handle value stays the same. Returns b so calls
  /// can be chained.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe hj* cgk(hj* b, System.Threading.Thread t)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    gcHandle.Target = (object) t;
    return b;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot. This must be the last call on the slot, since any later
  /// get, set or free would convert a zero word and throw.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void cgl(hj* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    gcHandle.Free();
    *(int*) b = 0;
  }

  /// <summary>
  /// Allocates a normal handle with a null target and stores it as a 32-bit int, which must be done
  /// before any get or set on the slot. The handle keeps its target alive until cgl frees it.
  /// </summary>
  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe hj* cgm(hj* b)
  {
    IntPtr handle = (IntPtr) GCHandle.Alloc((object) null);
    *(int*) b = (int) handle.ToPointer();
    return b;
  }

  /// <summary>
  /// Same GCHandle accessor pattern as cgi, for a WizPageDatabase.WorkThread target; cgo is
  /// identical, and cgp, cgq and cgr set, free and allocate as cgk, cgl and cgm do.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe WizPageDatabase.WorkThread cgn(hk* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    return (WizPageDatabase.WorkThread) gcHandle.Target;
  }

  [SecuritySafeCritical]
  internal static unsafe WizPageDatabase.WorkThread cgo(hk* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    return (WizPageDatabase.WorkThread) gcHandle.Target;
  }

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe hk* cgp(hk* b, WizPageDatabase.WorkThread t)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    gcHandle.Target = (object) t;
    return b;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void cgq(hk* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    gcHandle.Free();
    *(int*) b = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe hk* cgr(hk* b)
  {
    IntPtr handle = (IntPtr) GCHandle.Alloc((object) null);
    *(int*) b = (int) handle.ToPointer();
    return b;
  }

  /// <summary>
  /// Returns the handle's target as a string; only a getter is shown for this slot type.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe string cgs(ef* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    return (string) gcHandle.Target;
  }

  /// <summary>
  /// Same factory pattern with a 256-byte block and constructor cgz.
  /// </summary>
  internal static unsafe CObject* cgw()
  {
    CWizPageError* wizPageErrorPtr = (CWizPageError*) @new(256U);
    bool flag = false;
    CWizPageError* p;
    try
    {
      if (wizPageErrorPtr != null)
      {
        p = cgz(wizPageErrorPtr);
        flag = true;
      }
      else
      {
        p = (CWizPageError*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageErrorPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cgx() => Module1.bqk();

  /// <summary>
  /// Same factory pattern with a 408-byte block and constructor chj.
  /// </summary>
  internal static unsafe CObject* chg()
  {
    CWizPageExternal* wizPageExternalPtr = (CWizPageExternal*) @new(408U);
    bool flag = false;
    CWizPageExternal* p;
    try
    {
      if (wizPageExternalPtr != null)
      {
        p = chj(wizPageExternalPtr);
        flag = true;
      }
      else
      {
        p = (CWizPageExternal*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageExternalPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* chh() => Module1.bqk();

  /// <summary>
  /// Same factory pattern with a 264-byte block and constructor chv.
  /// </summary>
  internal static unsafe CObject* chs()
  {
    CWizPageFaxChannel* wizPageFaxChannelPtr = (CWizPageFaxChannel*) @new(264U);
    bool flag = false;
    CWizPageFaxChannel* p;
    try
    {
      if (wizPageFaxChannelPtr != null)
      {
        p = chv(wizPageFaxChannelPtr);
        flag = true;
      }
      else
      {
        p = (CWizPageFaxChannel*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageFaxChannelPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cht() => Module1.bqk();

  /// <summary>
  /// Same factory pattern with a 256-byte block and constructor cii.
  /// </summary>
  internal static unsafe CObject* cif()
  {
    CWizPageFaxFwdUpgrade0* wizPageFaxFwdUpgrade0Ptr = (CWizPageFaxFwdUpgrade0*) @new(256U);
    bool flag = false;
    CWizPageFaxFwdUpgrade0* p;
    try
    {
      if (wizPageFaxFwdUpgrade0Ptr != null)
      {
        p = cii(wizPageFaxFwdUpgrade0Ptr);
        flag = true;
      }
      else
      {
        p = (CWizPageFaxFwdUpgrade0*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageFaxFwdUpgrade0Ptr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cig() => Module1.bqk();

  /// <summary>
  /// Each grid-cell setter writes a single field at a fixed offset: state at 4, text at 8, lParam
  /// at 12, image at 16, format at 20, two colors at 24 and 28, margin at 36 and the owning grid
  /// pointer at 44.
  /// </summary>
  internal static unsafe void cis(CGridCellBase* b, uint nState) => *(int*) ((byte*) b + 4) = (int) nState;

  /// <summary>
  /// Text is assigned through dwv into the string held at offset 8 rather than by storing the
  /// szText pointer.
  /// </summary>
  internal static unsafe void cit(CGridCell* b, char* szText)
  {
    dwv((ATL.dp*) ((byte*) b + 8), szText);
  }

  internal static unsafe void ciu(CGridCell* b, int nImage) => *(int*) ((byte*) b + 16) = nImage;

  internal static unsafe void civ(CGridCell* b, int lParam) => *(int*) ((byte*) b + 12) = lParam;

  /// <summary>
  /// The grid pointer is stored as a 32-bit int, so the cell does not hold any reference that keeps
  /// the grid alive.
  /// </summary>
  internal static unsafe void ciw(CGridCell* b, CGridCtrl* pGrid) => *(int*) ((byte*) b + 44) = (int) pGrid;

  internal static unsafe void cix(CGridCell* b, uint nFormat)
  {
    *(int*) ((byte*) b + 20) = (int) nFormat;
  }

  internal static unsafe void ciy(CGridCell* b, uint clr) => *(int*) ((byte*) b + 24) = (int) clr;

  internal static unsafe void ciz(CGridCell* b, uint clr) => *(int*) ((byte*) b + 28) = (int) clr;

  internal static unsafe void cja(CGridCell* b, uint nMargin)
  {
    *(int*) ((byte*) b + 36) = (int) nMargin;
  }

  /// <summary>
  /// Chooses one of four default-cell blocks embedded in the grid, spaced 72 bytes apart: plain at
  /// 348, fixed column at 420, fixed row at 492, fixed row and column at 564. Any non-zero flag
  /// counts as set; for example, (1, 0) gives offset 492. The result points into the grid itself.
  /// </summary>
  internal static unsafe CGridCellBase* cjb(CGridCtrl* b, int bFixedRow, int bFixedCol)
  {
    return bFixedRow != 0 ? (bFixedCol != 0 ? (CGridCellBase*) ((byte*) b + 564) : (CGridCellBase*) ((byte*) b + 492)) : (bFixedCol != 0 ? (CGridCellBase*) ((byte*) b + 420) : (CGridCellBase*) ((byte*) b + 348));
  }

  /// <summary>
  /// The item sits at offset 12 of the display info, and its string at offset 132 of the item is
  /// cleaned up through dvv; cjg does the same on an item passed directly.
  /// </summary>
  internal static unsafe void cjf(tagGV_DISPINFO* b)
  {
    _GV_ITEM* gvItemPtr = (_GV_ITEM*) ((byte*) b + 12);
    dvv((ATL.dp*) ((byte*) gvItemPtr + 132));
  }

  internal static unsafe void cjg(_GV_ITEM* b)
  {
    dvv((ATL.dp*) ((byte*) b + 132));
  }

  /// <summary>
  /// Same factory pattern with a 1400-byte block and constructor cjk.
  /// </summary>
  internal static unsafe CObject* cjh()
  {
    CWizPageFaxFwdUpgrade1* wizPageFaxFwdUpgrade1Ptr = (CWizPageFaxFwdUpgrade1*) @new(1400U);
    bool flag = false;
    CWizPageFaxFwdUpgrade1* p;
    try
    {
      if (wizPageFaxFwdUpgrade1Ptr != null)
      {
        p = cjk(wizPageFaxFwdUpgrade1Ptr);
        flag = true;
      }
      else
      {
        p = (CWizPageFaxFwdUpgrade1*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageFaxFwdUpgrade1Ptr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cji() => Module1.bqk();

  /// <summary>
  /// Writes left, top, right and bottom in that order without normalizing, so l greater than r is
  /// kept as given. Returns c so the rectangle can be used inline.
  /// </summary>
  internal static unsafe CRect* btz(CRect* c, int l, int t, int r, int b)
  {
    int* numPtr = (int*) c;
    *numPtr = l;
    ((int*) c)[1] = t;
    ((int*) c)[2] = r;
    ((int*) c)[3] = b;
    return c;
  }

  /// <summary>
  /// Same factory pattern with a 656-byte block and constructor cka.
  /// </summary>
  internal static unsafe CObject* cjx()
  {
    CWizPageFaxFwdUpgrade2* wizPageFaxFwdUpgrade2Ptr = (CWizPageFaxFwdUpgrade2*) @new(656U);
    bool flag = false;
    CWizPageFaxFwdUpgrade2* p;
    try
    {
      if (wizPageFaxFwdUpgrade2Ptr != null)
      {
        p = cka(wizPageFaxFwdUpgrade2Ptr);
        flag = true;
      }
      else
      {
        p = (CWizPageFaxFwdUpgrade2*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageFaxFwdUpgrade2Ptr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cjy() => Module1.bqk();

  internal static unsafe AFX_MSGMAP* cke(CWizPageFaxFwdUpgrade2* b) => ckf();

  /// <summary>
  /// Same factory pattern with a 1400-byte block and constructor cks.
  /// </summary>
  internal static unsafe CObject* ckp()
  {
    CWizPageFaxJobsUpgrade* p1 = (CWizPageFaxJobsUpgrade*) @new(1400U);
    bool flag = false;
    CWizPageFaxJobsUpgrade* p2;
    try
    {
      if (p1 != null)
      {
        p2 = cks(p1);
        flag = true;
      }
      else
      {
        p2 = (CWizPageFaxJobsUpgrade*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) p1);
    }
    return (CObject*) p2;
  }

  internal static unsafe CRuntimeClass* ckq() => Module1.bqk();

  /// <summary>
  /// Same factory pattern with a 528-byte block and constructor cli.
  /// </summary>
  internal static unsafe CObject* clf()
  {
    CWizPageFaxProgress* wizPageFaxProgressPtr = (CWizPageFaxProgress*) @new(528U);
    bool flag = false;
    CWizPageFaxProgress* p;
    try
    {
      if (wizPageFaxProgressPtr != null)
      {
        p = cli(wizPageFaxProgressPtr);
        flag = true;
      }
      else
      {
        p = (CWizPageFaxProgress*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageFaxProgressPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* clg() => Module1.bqk();

  internal static unsafe AFX_MSGMAP* clm(CWizPageFaxProgress* b) => cln();

  /// <summary>
  /// GCHandle accessors for a FaxConfigProgress.WorkThread target, following the cgi through cgm
  /// pattern: clu sets the target, clv frees the handle and zeroes the slot, and clw allocates it.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe FaxConfigProgress.WorkThread cls(ht* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    return (FaxConfigProgress.WorkThread) gcHandle.Target;
  }

  [SecuritySafeCritical]
  internal static unsafe FaxConfigProgress.WorkThread clt(ht* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    return (FaxConfigProgress.WorkThread) gcHandle.Target;
  }

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe ht* clu(ht* b, FaxConfigProgress.WorkThread t)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    gcHandle.Target = (object) t;
    return b;
  }

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void clv(ht* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    gcHandle.Free();
    *(int*) b = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe ht* clw(ht* b)
  {
    // The handle is stored as a 32-bit int, so this slot is read back by the accessors above by
    // widening that int into an IntPtr.
    IntPtr handle = (IntPtr) GCHandle.Alloc((object) null);
    *(int*) b = (int) handle.ToPointer();
    return b;
  }

  /// <summary>
  /// Same factory pattern with a 384-byte block and constructor cma.
  /// </summary>
  internal static unsafe CObject* clx()
  {
    CWizPageFaxSummary* wizPageFaxSummaryPtr = (CWizPageFaxSummary*) @new(384U);
    bool flag = false;
    CWizPageFaxSummary* p;
    try
    {
      if (wizPageFaxSummaryPtr != null)
      {
        p = cma(wizPageFaxSummaryPtr);
        flag = true;
      }
      else
      {
        p = (CWizPageFaxSummary*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageFaxSummaryPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cly() => Module1.bqk();

  /// <summary>
  /// Reads a ConfigFax target from the handle in the first word of b; a target of another type
  /// throws in the cast.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe ConfigFax cmk(ee* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    return (ConfigFax) gcHandle.Target;
  }

  /// <summary>
  /// Same factory pattern with a 600-byte block and constructor cmp.
  /// </summary>
  internal static unsafe CObject* cmm()
  {
    CWizPageFeatureFallbackList* p1 = (CWizPageFeatureFallbackList*) @new(600U);
    bool flag = false;
    CWizPageFeatureFallbackList* p2;
    try
    {
      if (p1 != null)
      {
        p2 = cmp(p1);
        flag = true;
      }
      else
      {
        p2 = (CWizPageFeatureFallbackList*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) p1);
    }
    return (CObject*) p2;
  }

  internal static unsafe CRuntimeClass* cmn() => Module1.bqk();

  internal static unsafe AFX_MSGMAP* cmu(CWizPageFeatureFallbackList* b) => cmv();

  /// <summary>
  /// Same factory pattern with a 256-byte block and constructor cng.
  /// </summary>
  internal static unsafe CObject* cnd()
  {
    CWizPageFinished* wizPageFinishedPtr = (CWizPageFinished*) @new(256U);
    bool flag = false;
    CWizPageFinished* p;
    try
    {
      if (wizPageFinishedPtr != null)
      {
        p = cng(wizPageFinishedPtr);
        flag = true;
      }
      else
      {
        p = (CWizPageFinished*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageFinishedPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cne() => Module1.bqk();

  /// <summary>
  /// Same factory pattern with a 272-byte block and constructor cnw.
  /// </summary>
  internal static unsafe CObject* cnt()
  {
    CWizPageFirmWare* wizPageFirmWarePtr = (CWizPageFirmWare*) @new(272U);
    bool flag = false;
    CWizPageFirmWare* p;
    try
    {
      if (wizPageFirmWarePtr != null)
      {
        p = cnw(wizPageFirmWarePtr);
        flag = true;
      }
      else
      {
        p = (CWizPageFirmWare*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageFirmWarePtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cnu() => Module1.bqk();

  /// <summary>
  /// Returns the array held by the handle, which is null until coh stores one, since coj allocates
  /// the handle with a null target.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe firmwareClass[] cog(hx* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    return (firmwareClass[]) gcHandle.Target;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe hx* coh(hx* b, firmwareClass[] t)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    gcHandle.Target = (object) t;
    return b;
  }

  /// <summary>
  /// Frees the array's handle and zeroes the slot; a later cog, coh or coi would throw on the zero
  /// word.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void coi(hx* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    gcHandle.Free();
    *(int*) b = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe hx* coj(hx* b)
  {
    IntPtr handle = (IntPtr) GCHandle.Alloc((object) null);
    *(int*) b = (int) handle.ToPointer();
    return b;
  }

  /// <summary>
  /// Same factory pattern with a 264-byte block and constructor coo.
  /// </summary>
  internal static unsafe CObject* cok()
  {
    WizPages.CWizPageIMSetup* wizPageImSetupPtr = (WizPages.CWizPageIMSetup*) @new(264U);
    bool flag = false;
    WizPages.CWizPageIMSetup* p;
    try
    {
      if (wizPageImSetupPtr != null)
      {
        p = coo(wizPageImSetupPtr);
        flag = true;
      }
      else
      {
        p = (WizPages.CWizPageIMSetup*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageImSetupPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* com() => Module1.bqk();

  internal static unsafe AFX_MSGMAP* cos(WizPages.CWizPageIMSetup* b) => cot();

  /// <summary>
  /// Same factory pattern with a 256-byte block and constructor cpb.
  /// </summary>
  internal static unsafe CObject* coy()
  {
    CWizPageIntro* wizPageIntroPtr = (CWizPageIntro*) @new(256U);
    bool flag = false;
    CWizPageIntro* p;
    try
    {
      if (wizPageIntroPtr != null)
      {
        p = cpb(wizPageIntroPtr);
        flag = true;
      }
      else
      {
        p = (CWizPageIntro*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) wizPageIntroPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* coz() => Module1.bqk();

  /// <summary>
  /// Same factory pattern with a 272-byte block and constructor cpl.
  /// </summary>
  internal static unsafe CObject* cpi()
  {
    WizPages.CWizPageLicenseActivationKey* activationKeyPtr = (WizPages.CWizPageLicenseActivationKey*) @new(272U);
    bool flag = false;
    WizPages.CWizPageLicenseActivationKey* p;
    try
    {
      if (activationKeyPtr != null)
      {
        p = cpl(activationKeyPtr);
        flag = true;
      }
      else
      {
        p = (WizPages.CWizPageLicenseActivationKey*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        ___CxxCallUnwindDelDtor((delegate*<void*, void>) (&blz), (void*) activationKeyPtr);
    }
    return (CObject*) p;
  }

  internal static unsafe CRuntimeClass* cpj() => Module1.bqk();

  internal static unsafe AFX_MSGMAP* cpp(WizPages.CWizPageLicenseActivationKey* b) => cpq();

  /// <summary>
  /// GCHandle accessors for a WizPageLicenseActivationKey.WorkThread target, following the cgi
  /// through cgm pattern: cpy matches cpx, cpz sets, cqa frees and cqb allocates.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe WizPageLicenseActivationKey.WorkThread cpx(hz* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    return (WizPageLicenseActivationKey.WorkThread) gcHandle.Target;
  }

  [SecuritySafeCritical]
  internal static unsafe WizPageLicenseActivationKey.WorkThread cpy(hz* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    return (WizPageLicenseActivationKey.WorkThread) gcHandle.Target;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe hz* cpz(hz* b, WizPageLicenseActivationKey.WorkThread t)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    gcHandle.Target = (object) t;
    return b;
  }

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void cqa(hz* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    gcHandle.Free();
    *(int*) b = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe hz* cqb(hz* b)
  {
    IntPtr handle = (IntPtr) GCHandle.Alloc((object) null);
    *(int*) b = (int) handle.ToPointer();
    return b;
  }

  /// <summary>
  /// Free and allocate helpers for this slot type; cqd must run before any use, and cqc leaves the
  /// slot zeroed.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void cqc(ia* b)
  {
    IntPtr handle = new IntPtr(*(int*) b);
    GCHandle gcHandle = (GCHandle) handle;
    gcHandle.Free();
    *(int*) b = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe ia* cqd(ia* b)
  {
    IntPtr handle = (IntPtr) GCHandle.Alloc((object) null);
    *(int*) b = (int) handle.ToPointer();
    return b;
  }
}
