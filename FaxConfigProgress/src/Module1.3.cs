/*
 * Builds native wizard-page objects and connects them to managed helpers. Each page factory
 * allocates a fixed-size block and runs a constructor on it. If that constructor throws, the
 * factory releases the block before the exception leaves. The runtime-class and message-map
 * getters return shared tables and ignore the page. Managed objects are reached from native memory
 * through GCHandles stored in 32-bit int slots: one helper allocates an empty handle, another sets
 * its target, others read it, and one frees it and zeroes the slot, so this order must be kept.
 * The remaining helpers validate input, toggle control visibility, set up COM strings and
 * variants, and read grid-cell state bits.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Net.Mail;
using System.Security;
using SWConfigDataClientLib.Proxies.Users;

internal partial class Module1
{
  /// <summary>
  /// Allocates 264 bytes and constructs the page in place with cqh. The flag is set only after cqh
  /// returns. If cqh throws, the finally block sees false and passes the block to
  /// ___CxxCallUnwindDelDtor with blz, so the allocation is undone. A null allocation skips
  /// construction and returns null without raising anything.
  /// </summary>
  internal static unsafe CObject* cqe()
  {
    WizPages.CWizPageLicenseActivationRequest* ptr = (WizPages.CWizPageLicenseActivationRequest*)(void*)@new(264u);
    bool flag = false;
    WizPages.CWizPageLicenseActivationRequest* result;
    try
    {
      if (ptr != null)
      {
        result = cqh(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  /// <summary>
  /// Every runtime-class getter here returns bqk(), so all these page types report the same runtime
  /// class.
  /// </summary>
  internal static unsafe CRuntimeClass* cqf()
  {
    return bqk();
  }

  /// <summary>
  /// The page argument is never read, so every instance gets the single map returned by cqm.
  /// </summary>
  internal static unsafe AFX_MSGMAP* cql(WizPages.CWizPageLicenseActivationRequest* page)
  {
    return cqm();
  }

  /// <summary>
  /// Treats the int at handle as a GCHandle value and casts its target to WorkThread. The slot must
  /// hold a live handle from cqx; after cqw writes 0 there, converting that zero back to a GCHandle
  /// fails. A null target returns null, and a target of another type makes the cast throw.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe WizPageLicenseActivationRequest.WorkThread cqt(ig* handle)
  {
    IntPtr H;
    return (WizPageLicenseActivationRequest.WorkThread)((GCHandle)(H = new IntPtr(*(int*)handle))).Target;
  }

  /// <summary>
  /// Performs the same lookup as cqt, so both return the identical object for a given slot.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe WizPageLicenseActivationRequest.WorkThread cqu(ig* handle)
  {
    IntPtr H;
    return (WizPageLicenseActivationRequest.WorkThread)((GCHandle)(H = new IntPtr(*(int*)handle))).Target;
  }

  /// <summary>
  /// Changes the target of the handle already in the slot rather than allocating a new one, so the
  /// slot value stays the same. The slot pointer is returned for chaining.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe ig* cqv(ig* handle, WizPageLicenseActivationRequest.WorkThread target)
  {
    IntPtr intPtr = new IntPtr(*(int*)handle);
    GCHandle gcHandle = (GCHandle)intPtr;
    gcHandle.Target = target;
    return handle;
  }

  /// <summary>
  /// Frees the handle, then writes 0 into the slot so it no longer refers to the freed handle. A
  /// second call on the same slot fails at the zero conversion.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void cqw(ig* handle)
  {
    IntPtr intPtr;
    ((GCHandle)(intPtr = new IntPtr(*(int*)handle))).Free();
    *(int*)handle = 0;
  }

  /// <summary>
  /// Allocates a handle with no target and narrows its value to int to fit the 32-bit slot. cqv
  /// supplies the target afterwards.
  /// </summary>
  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal static unsafe ig* cqx(ig* handle)
  {
    IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
    *(int*)handle = (int)intPtr.ToPointer();
    return handle;
  }

  /// <summary>
  /// Uses the same construct-or-release pattern with 392 bytes and constructor crc; a null
  /// allocation returns null.
  /// </summary>
  internal static unsafe CObject* cqz()
  {
    CWizPageLicenseList* ptr = (CWizPageLicenseList*)(void*)@new(392u);
    bool flag = false;
    CWizPageLicenseList* result;
    try
    {
      if (ptr != null)
      {
        result = crc(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cra()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* crg(CWizPageLicenseList* page)
  {
    return crh();
  }

  /// <summary>
  /// Returns the CIpPbxLicenses object behind the 32-bit handle value in the slot. A wrong target
  /// type makes the cast throw.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe CIpPbxLicenses crn(ia* handle)
  {
    IntPtr H;
    return (CIpPbxLicenses)((GCHandle)(H = new IntPtr(*(int*)handle))).Target;
  }

  /// <summary>
  /// Points the existing handle at the license object without allocating one, so the slot must
  /// already hold a live handle.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe ia* cro(ia* handle, CIpPbxLicenses target)
  {
    IntPtr intPtr = new IntPtr(*(int*)handle);
    GCHandle gcHandle = (GCHandle)intPtr;
    gcHandle.Target = target;
    return handle;
  }

  /// <summary>
  /// Uses the same pattern with 272 bytes and constructor crs.
  /// </summary>
  internal static unsafe CObject* crp()
  {
    CWizPageLicenseSelect* ptr = (CWizPageLicenseSelect*)(void*)@new(272u);
    bool flag = false;
    CWizPageLicenseSelect* result;
    try
    {
      if (ptr != null)
      {
        result = crs(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* crq()
  {
    return bqk();
  }

  /// <summary>
  /// Uses the same pattern with 512 bytes and constructor csg.
  /// </summary>
  internal static unsafe CObject* csd()
  {
    CWizPageLicenseServer* ptr = (CWizPageLicenseServer*)(void*)@new(512u);
    bool flag = false;
    CWizPageLicenseServer* result;
    try
    {
      if (ptr != null)
      {
        result = csg(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cse()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* csk(CWizPageLicenseServer* page)
  {
    return csl();
  }

  /// <summary>
  /// Uses the same pattern with 656 bytes and constructor csz.
  /// </summary>
  internal static unsafe CObject* csw()
  {
    WizPages.CWizPageLicenseTestServer* ptr = (WizPages.CWizPageLicenseTestServer*)(void*)@new(656u);
    bool flag = false;
    WizPages.CWizPageLicenseTestServer* result;
    try
    {
      if (ptr != null)
      {
        result = csz(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* csx()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* ctd(WizPages.CWizPageLicenseTestServer* page)
  {
    return cte();
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool ctl(WizPages.CWizPageLicenseTestServer* page, string input)
  {
    if (input.StartsWith("http://") || input.StartsWith("https://"))
    {
      return false;
    }
    int separator = input.LastIndexOf(':');
    if (separator == -1)
    {
      return false;
    }
    string host = input.Substring(0, separator);
    string port = input.Substring(separator + 1);
    return host.Length != 0 && port.Length != 0;
  }

  /// <summary>
  /// The reply of control 5015 to message 240 decides the visibility of four other controls at
  /// once. The message goes to the window handle stored 32 bytes into that control. A reply of 1
  /// selects show command 5 and anything else selects 0, and that one value is applied to controls
  /// 5017, 5019, 5016 and 5020.
  /// </summary>
  internal static unsafe void ctn(WizPages.CWizPageLicenseTestServer* page)
  {
    int showCommand = (SendMessageW(*(int*)((IntPtr)dvz((CWnd*)page, 5015) + 32), 240U, 0u, 0) == 1) ? 5 : 0;
    dzk(dvz((CWnd*)page, 5017), showCommand);
    dzk(dvz((CWnd*)page, 5019), showCommand);
    dzk(dvz((CWnd*)page, 5016), showCommand);
    dzk(dvz((CWnd*)page, 5020), showCommand);
  }

  /// <summary>
  /// Uses the same pattern with 400 bytes and constructor ctr.
  /// </summary>
  internal static unsafe CObject* cto()
  {
    CWizPageLicenseUpdate* ptr = (CWizPageLicenseUpdate*)(void*)@new(400u);
    bool flag = false;
    CWizPageLicenseUpdate* result;
    try
    {
      if (ptr != null)
      {
        result = ctr(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* ctp()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* ctv(CWizPageLicenseUpdate* page)
  {
    return ctw();
  }

  /// <summary>
  /// Uses the same pattern with 256 bytes and constructor cue.
  /// </summary>
  internal static unsafe CObject* cub()
  {
    CWizPageMAPIWarning* ptr = (CWizPageMAPIWarning*)(void*)@new(256u);
    bool flag = false;
    CWizPageMAPIWarning* result;
    try
    {
      if (ptr != null)
      {
        result = cue(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cuc()
  {
    return bqk();
  }

  /// <summary>
  /// Uses the same pattern with 256 bytes and constructor cuo.
  /// </summary>
  internal static unsafe CObject* cul()
  {
    CWizPageQoSHint* ptr = (CWizPageQoSHint*)(void*)@new(256u);
    bool flag = false;
    CWizPageQoSHint* result;
    try
    {
      if (ptr != null)
      {
        result = cuo(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cum()
  {
    return bqk();
  }

  /// <summary>
  /// Uses the same pattern with 256 bytes and constructor cuy.
  /// </summary>
  internal static unsafe CObject* cuv()
  {
    CWizPagePhoneWhitelistUpdate* ptr = (CWizPagePhoneWhitelistUpdate*)(void*)@new(256u);
    bool flag = false;
    CWizPagePhoneWhitelistUpdate* result;
    try
    {
      if (ptr != null)
      {
        result = cuy(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cuw()
  {
    return bqk();
  }

  /// <summary>
  /// Uses the same pattern with 256 bytes and constructor cvj.
  /// </summary>
  internal static unsafe CObject* cvg()
  {
    CWizPageRemoteConnectorHint* ptr = (CWizPageRemoteConnectorHint*)(void*)@new(256u);
    bool flag = false;
    CWizPageRemoteConnectorHint* result;
    try
    {
      if (ptr != null)
      {
        result = cvj(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cvh()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* cvn(CWizPageRemoteConnectorHint* page)
  {
    return cvo();
  }

  /// <summary>
  /// The body is empty, so calling this changes nothing in the version info.
  /// </summary>
  internal static unsafe void cvs(CVersionInfo* versionInfo)
  {
  }

  /// <summary>
  /// Uses the same pattern with 392 bytes and constructor cvw.
  /// </summary>
  internal static unsafe CObject* cvt()
  {
    CWizPageSelectFallbackServer* ptr = (CWizPageSelectFallbackServer*)(void*)@new(392u);
    bool flag = false;
    CWizPageSelectFallbackServer* result;
    try
    {
      if (ptr != null)
      {
        result = cvw(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cvu()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* cwa(CWizPageSelectFallbackServer* page)
  {
    return cwb();
  }

  /// <summary>
  /// The body is empty and the page is left untouched.
  /// </summary>
  internal static unsafe void cwc(CWizPageSelectFallbackServer* page)
  {
  }

  /// <summary>
  /// Uses the same pattern with 392 bytes and constructor cwk.
  /// </summary>
  internal static unsafe CObject* cwh()
  {
    CWizPageSelectMasterServer* ptr = (CWizPageSelectMasterServer*)(void*)@new(392u);
    bool flag = false;
    CWizPageSelectMasterServer* result;
    try
    {
      if (ptr != null)
      {
        result = cwk(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cwi()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* cwo(CWizPageSelectMasterServer* page)
  {
    return cwp();
  }

  /// <summary>
  /// The body is empty, so the page keeps whatever state it had.
  /// </summary>
  internal static unsafe void cwq(CWizPageSelectMasterServer* page)
  {
  }

  /// <summary>
  /// Uses the same pattern with 256 bytes and constructor cwx.
  /// </summary>
  internal static unsafe CObject* cwu()
  {
    CWizPageServices* ptr = (CWizPageServices*)(void*)@new(256u);
    bool flag = false;
    CWizPageServices* result;
    try
    {
      if (ptr != null)
      {
        result = cwx(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cwv()
  {
    return bqk();
  }

  /// <summary>
  /// Uses the same pattern with 776 bytes and constructor cxi.
  /// </summary>
  internal static unsafe CObject* cxf()
  {
    CWizPageSqlConnect* ptr = (CWizPageSqlConnect*)(void*)@new(776u);
    bool flag = false;
    CWizPageSqlConnect* result;
    try
    {
      if (ptr != null)
      {
        result = cxi(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cxg()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* cxm(CWizPageSqlConnect* page)
  {
    return cxn();
  }

  /// <summary>
  /// Points the existing handle at the connection object. Nothing here allocates a handle, so the
  /// slot must already hold one.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe el* cya(el* handle, SWConfigDataSharedLib.Config.SDBConnection target)
  {
    IntPtr intPtr = new IntPtr(*(int*)handle);
    GCHandle gcHandle = (GCHandle)intPtr;
    gcHandle.Target = target;
    return handle;
  }

  /// <summary>
  /// Uses the same pattern with 784 bytes and constructor cye.
  /// </summary>
  internal static unsafe CObject* cyb()
  {
    CWizPageSqlInstallMode* ptr = (CWizPageSqlInstallMode*)(void*)@new(784u);
    bool flag = false;
    CWizPageSqlInstallMode* result;
    try
    {
      if (ptr != null)
      {
        result = cye(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cyc()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* cyi(CWizPageSqlInstallMode* page)
  {
    return cyj();
  }

  /// <summary>
  /// Uses the same pattern with 528 bytes and constructor cyw.
  /// </summary>
  internal static unsafe CObject* cyt()
  {
    CWizPageSqlProgress* ptr = (CWizPageSqlProgress*)(void*)@new(528u);
    bool flag = false;
    CWizPageSqlProgress* result;
    try
    {
      if (ptr != null)
      {
        result = cyw(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* cyu()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* cza(CWizPageSqlProgress* page)
  {
    return czb();
  }

  /// <summary>
  /// Resolves the work thread from its slot under the same rules as cqt: the handle must be live,
  /// and a target of the wrong type throws.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe WizPageSqlProgress.WorkThread czf(il* handle)
  {
    IntPtr H;
    return (WizPageSqlProgress.WorkThread)((GCHandle)(H = new IntPtr(*(int*)handle))).Target;
  }

  /// <summary>
  /// Performs the same lookup as czf.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe WizPageSqlProgress.WorkThread czg(il* handle)
  {
    IntPtr H;
    return (WizPageSqlProgress.WorkThread)((GCHandle)(H = new IntPtr(*(int*)handle))).Target;
  }

  /// <summary>
  /// Replaces the target in place, leaving the slot value unchanged.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe il* czh(il* handle, WizPageSqlProgress.WorkThread target)
  {
    IntPtr intPtr = new IntPtr(*(int*)handle);
    GCHandle gcHandle = (GCHandle)intPtr;
    gcHandle.Target = target;
    return handle;
  }

  /// <summary>
  /// Frees the handle and then clears the slot to 0, so it must not be used again until czj fills
  /// it.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void czi(il* handle)
  {
    IntPtr intPtr;
    ((GCHandle)(intPtr = new IntPtr(*(int*)handle))).Free();
    *(int*)handle = 0;
  }

  /// <summary>
  /// Creates a handle with no target for the slot; czh assigns the work thread afterwards.
  /// </summary>
  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe il* czj(il* handle)
  {
    IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
    *(int*)handle = (int)intPtr.ToPointer();
    return handle;
  }

  /// <summary>
  /// Uses the same pattern with 768 bytes and constructor czn.
  /// </summary>
  internal static unsafe CObject* czk()
  {
    CWizPageSqlReportConnect* ptr = (CWizPageSqlReportConnect*)(void*)@new(768u);
    bool flag = false;
    CWizPageSqlReportConnect* result;
    try
    {
      if (ptr != null)
      {
        result = czn(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* czl()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* czr(CWizPageSqlReportConnect* page)
  {
    return czs();
  }

  /// <summary>
  /// Uses the same pattern with 792 bytes and constructor dad.
  /// </summary>
  internal static unsafe CObject* daa()
  {
    CWizPageSqlReportDatabase* ptr = (CWizPageSqlReportDatabase*)(void*)@new(792u);
    bool flag = false;
    CWizPageSqlReportDatabase* result;
    try
    {
      if (ptr != null)
      {
        result = dad(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* dab()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* dah(CWizPageSqlReportDatabase* page)
  {
    return dai();
  }

  /// <summary>
  /// Reads the work thread behind the slot and throws if the handle was freed or holds another
  /// type.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe WizPageSqlReportDatabase.WorkThread das(io* handle)
  {
    IntPtr H;
    return (WizPageSqlReportDatabase.WorkThread)((GCHandle)(H = new IntPtr(*(int*)handle))).Target;
  }

  /// <summary>
  /// Performs the same lookup as das.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe WizPageSqlReportDatabase.WorkThread dat(io* handle)
  {
    IntPtr H;
    return (WizPageSqlReportDatabase.WorkThread)((GCHandle)(H = new IntPtr(*(int*)handle))).Target;
  }

  /// <summary>
  /// Sets the target of the live handle without allocating a new one.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe io* dau(io* handle, WizPageSqlReportDatabase.WorkThread target)
  {
    IntPtr intPtr = new IntPtr(*(int*)handle);
    GCHandle gcHandle = (GCHandle)intPtr;
    gcHandle.Target = target;
    return handle;
  }

  /// <summary>
  /// Frees the handle and zeroes the slot, which pairs with daw.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void dav(io* handle)
  {
    IntPtr intPtr;
    ((GCHandle)(intPtr = new IntPtr(*(int*)handle))).Free();
    *(int*)handle = 0;
  }

  /// <summary>
  /// Creates the empty handle that dau later fills.
  /// </summary>
  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe io* daw(io* handle)
  {
    IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
    *(int*)handle = (int)intPtr.ToPointer();
    return handle;
  }

  /// <summary>
  /// Uses the same pattern with 392 bytes and constructor dba.
  /// </summary>
  internal static unsafe CObject* dax()
  {
    CWizPageSqlReportDbSelect* ptr = (CWizPageSqlReportDbSelect*)(void*)@new(392u);
    bool flag = false;
    CWizPageSqlReportDbSelect* result;
    try
    {
      if (ptr != null)
      {
        result = dba(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* day()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* dbe(CWizPageSqlReportDbSelect* page)
  {
    return dbf();
  }

  /// <summary>
  /// Uses the same pattern with 392 bytes and constructor dbq.
  /// </summary>
  internal static unsafe CObject* dbn()
  {
    CWizPageSqlReportUserSelect* ptr = (CWizPageSqlReportUserSelect*)(void*)@new(392u);
    bool flag = false;
    CWizPageSqlReportUserSelect* result;
    try
    {
      if (ptr != null)
      {
        result = dbq(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* dbo()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* dbu(CWizPageSqlReportUserSelect* page)
  {
    return dbv();
  }

  /// <summary>
  /// Uses the same pattern with 264 bytes and constructor dce.
  /// </summary>
  internal static unsafe CObject* dcb()
  {
    CWizPageSqlUserCreate* ptr = (CWizPageSqlUserCreate*)(void*)@new(264u);
    bool flag = false;
    CWizPageSqlUserCreate* result;
    try
    {
      if (ptr != null)
      {
        result = dce(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* dcc()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* dci(CWizPageSqlUserCreate* page)
  {
    return dcj();
  }

  /// <summary>
  /// Uses the same pattern with 392 bytes and constructor dcs.
  /// </summary>
  internal static unsafe CObject* dcp()
  {
    CWizPageSqlUserSelect* ptr = (CWizPageSqlUserSelect*)(void*)@new(392u);
    bool flag = false;
    CWizPageSqlUserSelect* result;
    try
    {
      if (ptr != null)
      {
        result = dcs(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* dcq()
  {
    return bqk();
  }

  internal static unsafe AFX_MSGMAP* dcw(CWizPageSqlUserSelect* page)
  {
    return dcx();
  }

  /// <summary>
  /// Uses the same pattern with 256 bytes and constructor ddg.
  /// </summary>
  internal static unsafe CObject* ddd()
  {
    CWizPageStandbySelect* ptr = (CWizPageStandbySelect*)(void*)@new(256u);
    bool flag = false;
    CWizPageStandbySelect* result;
    try
    {
      if (ptr != null)
      {
        result = ddg(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* dde()
  {
    return bqk();
  }

  /// <summary>
  /// Creates the data block of a _bstr_t on first use. When the wrapper's first int is 0, a 12-byte
  /// block is allocated and set up by caq with no string and no copy. Its address is written back
  /// into the wrapper before the null check, so a failed allocation leaves 0 there and raises a COM
  /// error. The return value is the address of the block's first field, the string slot.
  /// </summary>
  internal static unsafe char** ddq(_bstr_t* bstr)
  {
    if (*(int*)bstr == 0)
    {
      _bstr_t.Data_t* data;
      _bstr_t.Data_t* allocated = (_bstr_t.Data_t*)(void*)@new(12u);
      bool flag = false;
      try
      {
        if (allocated != null)
        {
          data = caq(allocated, null, false);
          flag = true;
        }
        else
        {
          data = null;
          flag = true;
        }
      }
      finally
      {
        // This branch runs only if caq threw. The raw 12 bytes are then released with delete
        // before the exception continues.
        if (!flag)
        {
          delete((void*)allocated, 12u);
        }
      }
      *(int*)bstr = (int)data;
      if (data == null)
      {
        _com_issue_error(-2147024882);
      }
    }
    return (char**)(*(int*)bstr);
  }

  /// <summary>
  /// Lays out the 12-byte block: offset 0 holds the string pointer, offset 4 is zeroed and offset 8
  /// starts at 1. With fCopy true and a non-null source, a new string of the same byte length is
  /// allocated as a copy. Otherwise the given pointer, even null, is stored as is. A failed copy
  /// stores null and raises a COM error.
  /// </summary>
  internal static unsafe _bstr_t.Data_t* caq(_bstr_t.Data_t* data, char* bstr, [MarshalAs(UnmanagedType.U1)] bool fCopy)
  {
    *(int*)((IntPtr)data + 4) = 0;
    *(int*)((IntPtr)data + 8) = 1;
    if (fCopy && bstr != null)
    {
      char* copy = SysAllocStringByteLen((sbyte*)bstr, SysStringByteLen(bstr));
      *(int*)data = (int)copy;
      if (copy == null)
      {
        _com_issue_error(-2147024882);
      }
    }
    else
    {
      *(int*)data = (int)bstr;
    }
    return data;
  }

  /// <summary>
  /// Fills a variant from an int, and only type tags 3, 10 and 11 are accepted; any other tag
  /// raises a COM error. For tags 10 and 3, the full int is stored at offset 8. For tag 11, a
  /// 16-bit value is stored there: lSrc 5 gives -1, and lSrc 0 gives ~(-1) = 0. Only the tag and
  /// this value are written.
  /// </summary>
  internal static unsafe _variant_t* ddr(_variant_t* variant, int lSrc, ushort vtSrc)
  {
    if (vtSrc != 3 && vtSrc != 10 && vtSrc != 11)
    {
      _com_issue_error(-2147024809);
    }
    if (vtSrc == 10)
    {
      *(short*)variant = 10;
      *(int*)((IntPtr)variant + 8) = lSrc;
      return variant;
    }
    if (vtSrc == 11)
    {
      *(short*)variant = 11;
      int boolValue = -1;
      if (lSrc == 0)
      {
        boolValue = ~boolValue;
      }
      short shortValue = (short)boolValue;
      *(short*)((IntPtr)variant + 8) = shortValue;
    }
    else
    {
      *(short*)variant = 3;
      *(int*)((IntPtr)variant + 8) = lSrc;
    }
    return variant;
  }

  /// <summary>
  /// Uses the same pattern with 472 bytes and constructor ddv.
  /// </summary>
  internal static unsafe CObject* dds()
  {
    CWizPageVelvodexServer* ptr = (CWizPageVelvodexServer*)(void*)@new(472u);
    bool flag = false;
    CWizPageVelvodexServer* result;
    try
    {
      if (ptr != null)
      {
        result = ddv(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* ddt()
  {
    return bqk();
  }

  /// <summary>
  /// Runs bpk on the item viewed as ef and returns the same pointer for chaining. ddy is the
  /// matching call to bpj.
  /// </summary>
  internal static unsafe CWizPageVelvodexServer.eu* ddx(CWizPageVelvodexServer.eu* item)
  {
    bpk((ef*)item);
    return item;
  }

  internal static unsafe void ddy(CWizPageVelvodexServer.eu* item)
  {
    bpj((ef*)item);
  }

  internal static unsafe AFX_MSGMAP* deb(CWizPageVelvodexServer* page)
  {
    return dec();
  }

  /// <summary>
  /// Uses the same pattern with 768 bytes and constructor deq.
  /// </summary>
  internal static unsafe CObject* den()
  {
    WizPages.CWizPageUCPortalAdminAccount* ptr = (WizPages.CWizPageUCPortalAdminAccount*)(void*)@new(768u);
    bool flag = false;
    WizPages.CWizPageUCPortalAdminAccount* result;
    try
    {
      if (ptr != null)
      {
        result = deq(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* deo()
  {
    return bqk();
  }

  /// <summary>
  /// Renames the current user only when the control whose handle sits 288 bytes into the page
  /// answers message 184 with a nonzero value. Otherwise the enumeration is not touched. The name
  /// is set on the current entry, and Update runs right after it.
  /// </summary>
  internal static unsafe void dff(WizPages.CWizPageUCPortalAdminAccount* page, UserEnum userEnum, string username)
  {
    if (SendMessageW(*(int*)((IntPtr)page + 288), 184U, 0u, 0) != 0)
    {
      ((UserEnumBase)userEnum).GetCurrentObject().Name = username;
      userEnum.Update();
    }
  }

  /// <summary>
  /// Uses the same gate on the control at offset 416. On a nonzero reply, login and password are
  /// applied to the current entry's user ID with the last argument false. Nothing is stored
  /// otherwise.
  /// </summary>
  internal static unsafe void dfg(WizPages.CWizPageUCPortalAdminAccount* page, UserEnum userEnum, string login, string password)
  {
    if (SendMessageW(*(int*)((IntPtr)page + 416), 184U, 0u, 0) != 0)
    {
      UserEntry currentObject = ((UserEnumBase)userEnum).GetCurrentObject();
      userEnum.SetUserCredentials(((UserEntryBase)currentObject).UserID, login, password, false);
    }
  }

  /// <summary>
  /// Uses the same pattern with 288 bytes and constructor dfn.
  /// </summary>
  internal static unsafe CObject* dfj()
  {
    CWizPageVoiceMail* ptr = (CWizPageVoiceMail*)(void*)@new(288u);
    bool flag = false;
    CWizPageVoiceMail* result;
    try
    {
      if (ptr != null)
      {
        result = dfn(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* dfk()
  {
    return bqk();
  }

  /// <summary>
  /// Stores in azk the port that a newly created SmtpClient starts with, before any caller sets
  /// one.
  /// </summary>
  internal static void dfm()
  {
    azk = new SmtpClient().Port;
  }

  internal static unsafe AFX_MSGMAP* dfr(CWizPageVoiceMail* page)
  {
    return dfs();
  }

  /// <summary>
  /// Calls dyr on the page with 1 first. Then the int at offset 272 goes to dyb for controls 212,
  /// 210, 213 and 211, so all four get the same value.
  /// </summary>
  internal static unsafe void dfx(CWizPageVoiceMail* page)
  {
    dyr((CWnd*)page, 1);
    dyb(dvz((CWnd*)page, 212), *(int*)((IntPtr)page + 272));
    dyb(dvz((CWnd*)page, 210), *(int*)((IntPtr)page + 272));
    dyb(dvz((CWnd*)page, 213), *(int*)((IntPtr)page + 272));
    dyb(dvz((CWnd*)page, 211), *(int*)((IntPtr)page + 272));
  }

  /// <summary>
  /// Clears the byte flag at offset 280 before delegating to bqs. dge is the shown code that sets
  /// the same flag to 1.
  /// </summary>
  internal static unsafe int dgb(CWizPageVoiceMail* page)
  {
    *(sbyte*)((IntPtr)page + 280) = 0;
    return bqs((CConfigWizPage*)page);
  }

  /// <summary>
  /// Validates the port text held 256 bytes into the page. Empty text fails, and text starting with
  /// '0' fails, which rejects "0" and "080" alike. The rest goes through _wtoi. The result fails if
  /// it is 0 (which also covers text with no leading digits), either int extreme, or above 65535.
  /// For example, "25" passes, "70000" fails, and "mail" parses to 0 and fails.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool dgc(CWizPageVoiceMail* page)
  {
    CWizPageVoiceMail* portText = (CWizPageVoiceMail*)((IntPtr)page + 256);
    if (dwk((ATL.bj*)portText))
    {
      return false;
    }
    if (eal((ATL.bj*)portText, 0) == '0')
    {
      return false;
    }
    int port = _wtoi(dvu((ATL.bj*)portText));
    return port != 0 && port != -2147483648 && port != 2147483647 && port <= 65535;
  }

  internal static unsafe void dge(CWizPageVoiceMail* page)
  {
    *(sbyte*)((IntPtr)page + 280) = 1;
  }

  /// <summary>
  /// Returns false whatever the page holds.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool dgf(CWizPageWriteServer* page)
  {
    return false;
  }

  /// <summary>
  /// Uses the same pattern with 248 bytes and constructor dgj.
  /// </summary>
  internal static unsafe CObject* dgg()
  {
    CWizPageWriteServer* ptr = (CWizPageWriteServer*)(void*)@new(248u);
    bool flag = false;
    CWizPageWriteServer* result;
    try
    {
      if (ptr != null)
      {
        result = dgj(ptr);
        flag = true;
      }
      else
      {
        result = null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
      {
        ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&blz), (void*)ptr);
      }
    }
    return (CObject*)result;
  }

  internal static unsafe CRuntimeClass* dgh()
  {
    return bqk();
  }

  /// <summary>
  /// Returns the whole int at offset 4 of the cell as unsigned; dgy and dgz test single bits of
  /// this same word.
  /// </summary>
  internal static unsafe uint dgx(CGridCellBase* cell)
  {
    return (uint)(*(int*)((IntPtr)cell + 4));
  }

  /// <summary>
  /// Masks bit 0, so the result is 0 or 1; a word of 0x13 gives 1.
  /// </summary>
  internal static unsafe int dgy(CGridCellBase* cell)
  {
    return *(int*)((IntPtr)cell + 4) & 1;
  }

  /// <summary>
  /// Masks bit 4 without shifting it, so the result is 0 or 16, not 0 or 1; 0x13 gives 16. Callers
  /// must test for nonzero rather than compare with 1.
  /// </summary>
  internal static unsafe int dgz(CGridCellBase* cell)
  {
    return *(int*)((IntPtr)cell + 4) & 16;
  }
}
