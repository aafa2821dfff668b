/*
 * Low-level helpers for a dialog-based configuration wizard: bounded wide-string length and copy
 * routines, a wide-to-narrow conversion buffer that keeps short results in a 128-byte inline area
 * and moves longer ones to the heap, and vector growth and allocation routines that send blocks of
 * 4096 bytes or more through an aligned allocator. Paired helpers allocate, set, read and free
 * GCHandles stored in native structs, so native objects can hold managed strings, service
 * controller arrays, trace info and fax configuration. Other routines exchange dialog data, read
 * application flag bits, move archive arrays in chunks and count pattern matches. The buffer and
 * allocation routines raise errors as exceptions through bkn, bko or bkx, while the two string
 * routines return a status code.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using ATL;
using ConfigWiz;
using std;
using utils;

internal partial class Module1 {
  // Validate the destination buffer and count the characters before its null-terminator.
  internal static unsafe int bji(char* pszDest, uint cchDest, uint* pcchDestLength, uint cchMax) {
    // Fails with a negative code when the capacity is zero or above cchMax. Otherwise it scans for
    // the terminator within cchDest characters and, if pcchDestLength is given, stores the length
    // it found.
    int hr = 0;
    if (cchDest == 0U || cchDest > cchMax) {
      hr = -2147024809;
    }
    int result = hr;
    if (hr >= 0) {
      uint remaining = cchDest;
      char* cursor = pszDest;
      int status = 0;
      // Each character scanned uses up one unit of capacity. Reaching zero before a terminator
      // means the buffer holds no terminated string, so the reported length is zero and the call
      // fails. Example: "ab" plus a terminator in a 10-character buffer leaves remaining at 8,
      // giving a length of 10 - 8 = 2.
      if (cchDest != 0U) {
        while (*cursor != '\0') {
          cursor++;
          remaining -= 1U;
          if (remaining == 0U) {
            status = -2147024809;
            break;
          }
        }
      }
      if (pcchDestLength != null) {
        if (status >= 0) {
          *pcchDestLength = cchDest - remaining;
        }
        else {
          *pcchDestLength = 0U;
        }
      }
      result = status;
    }
    else {
      *pcchDestLength = 0U;
    }
    return result;
  }

  // Copy one buffer to another buffer. Append the null-terminator.
  internal static unsafe int bjj(char* pszDest, uint cchDest, uint* pcchNewDestLength, char* pszSrc, uint cchToCopy) {
    // Copies until the source terminator, until cchToCopy characters, or until the destination is
    // full, whichever comes first, and then writes a terminator after the copied text.
    int hr = 0;
    uint copied = 0U;
    if (cchDest != 0U) {
      uint remaining = cchToCopy;
      // The source is read through a fixed byte offset from the moving destination pointer, so
      // advancing pszDest also advances the read position.
      long srcOffset = (byte*)pszSrc - (byte*)pszDest;
      while (remaining != 0U) {
        char ch = *(char*)((byte*)pszDest + srcOffset);
        if (ch == '\0') {
          break;
        }
        *pszDest = ch;
        pszDest++;
        cchDest -= 1U;
        remaining -= 1U;
        copied += 1U;
        if (cchDest == 0U) {
          break;
        }
      }
    }
    // A full destination means the text did not fit. The last copied character is replaced by the
    // terminator, the count drops by one and a negative code is returned. Example: cchDest 3 with
    // source "abcd" copies 'a', 'b' and 'c', then backs up so the buffer holds "ab" with a new
    // length of 2.
    if (cchDest == 0U) {
      pszDest--;
      copied -= 1U;
      hr = -2147024774;
    }
    *pszDest = '\0';
    if (pcchNewDestLength != null) {
      *pcchNewDestLength = copied;
    }
    return hr;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool bjl(Service* self, CommandLauncher* cl) {
    // bjl, bjm and bjn accept any service and launcher and return true.
    return true;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool bjm(Service* self, CommandLauncher* cl) {
    return true;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool bjn(Service* self, CommandLauncher* cl) {
    return true;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool bjz(AdLdsService* self) {
    // Passes the character data that starts 4 bytes into the service object to ccr and returns its
    // verdict.
    return ccr((char*)((byte*)self + 4));
  }

  internal unsafe static void bkd(CW2AEX* self) {
    // The converted text lives either in the inline buffer 4 bytes into the object or on the heap,
    // and only a heap buffer is freed.
    sbyte* buffer = *(sbyte**)self;
    if (buffer != (sbyte*)((byte*)self + 4)) {
      free(buffer);
    }
  }

  [SecuritySafeCritical]
  internal unsafe static SWConfigDataSharedLib.Tracing.STraceInfo bke(gcroot_SWConfigDataSharedLib_Tracing_STraceInfo_* self) {
    // Turns the handle stored in the struct's first pointer slot back into the managed object it
    // targets.
    return (SWConfigDataSharedLib.Tracing.STraceInfo)((GCHandle)new IntPtr(*(void**)self)).Target;
  }

  internal unsafe static void bkf(msclr.interop.details.char_buffer* self) {
    // Hands the buffer pointer held in the first slot to dvw.
    dvw(*(void**)self);
  }

  internal unsafe static void bkh(CW2AEX* self, char* psz, uint nConvertCodePage) {
    // A null input leaves the buffer pointer null and converts nothing.
    if (psz == null) {
      *(sbyte**)self = null;
      return;
    }
    char* end = psz;
    if (*psz != '\0') {
      do {
        end++;
      }
      while (*end != '\0');
    }
    // The first attempt sizes the output at four bytes per wide character, terminator included.
    // For example "abc" gives 4 characters and 16 bytes, which fits the 128-byte inline buffer, so
    // no heap block is used.
    int lengthW = (int)(end - psz) + 1;
    int lengthA = lengthW << 2;
    bkl((sbyte**)self, lengthA, (sbyte*)((byte*)self + 4), 128);
    if (WideCharToMultiByte(nConvertCodePage, 0U, psz, lengthW, *(sbyte**)self, lengthA, null, null) == 0) {
      // Only last-error value 122 leads to a second try, which first asks WideCharToMultiByte for
      // the exact byte count and resizes to it. Any other failure, or a failed retry, releases the
      // heap buffer and raises the last error through bkn.
      if (GetLastError() == 122U) {
        lengthA = WideCharToMultiByte(nConvertCodePage, 0U, psz, lengthW, null, 0, null, null);
        bkl((sbyte**)self, lengthA, (sbyte*)((byte*)self + 4), 128);
        if (WideCharToMultiByte(nConvertCodePage, 0U, psz, lengthW, *(sbyte**)self, lengthA, null, null) != 0) {
          return;
        }
      }
      bkk(*(sbyte**)self, (sbyte*)((byte*)self + 4), 128);
      bkn();
    }
  }

  internal unsafe static void bki(string_* self, uint _Newsize) {
    sbyte* buffer = (sbyte*)self;
    // A capacity of 16 or more at offset 20 means the characters are on the heap behind the
    // pointer at offset 0. Smaller capacities keep the characters inline in the object.
    if (*(uint*)((byte*)self + 20) >= 16U) {
      buffer = *(sbyte**)self;
    }
    *(int*)((byte*)self + 16) = (int)_Newsize;
    buffer[_Newsize] = 0;
  }

  internal unsafe static void bkk(sbyte* pBuff, sbyte* pszFixedBuffer, int nFixedBufferLength) {
    // Frees the buffer unless it is the fixed buffer, which belongs to the enclosing object.
    if (!(pBuff == pszFixedBuffer)) {
      free(pBuff);
    }
  }

  internal unsafe static void bkl(sbyte** ppBuff, int nLength, sbyte* pszFixedBuffer, int nFixedBufferLength) {
    // Each invalid argument is raised through bko instead of being returned.
    if (ppBuff == null) {
      bko(-2147024809);
    }
    if (nLength < 0) {
      bko(-2147024809);
    }
    if (pszFixedBuffer == null) {
      bko(-2147024809);
    }
    // There are four cases. A heap buffer is grown with _recalloc when nLength exceeds the fixed
    // size, or is freed in favour of the fixed buffer when the length fits. A fixed buffer is
    // replaced by a zeroed calloc block when it is too small, or kept when the length fits.
    // Example: with a 128-byte fixed buffer, 200 bytes go to the heap, and a later request for 50
    // frees that block and returns to the fixed one.
    sbyte* buffer = *ppBuff;
    if (!(buffer == pszFixedBuffer)) {
      if (nLength > nFixedBufferLength) {
        sbyte* resized = (sbyte*)_recalloc(buffer, (uint)nLength, 1U);
        if (resized == null) {
          bko(-2147024882);
        }
        *ppBuff = resized;
      }
      else {
        free(buffer);
        *ppBuff = pszFixedBuffer;
      }
    }
    else if (nLength > nFixedBufferLength) {
      *ppBuff = (sbyte*)calloc((uint)nLength, 1U);
    }
    else {
      *ppBuff = pszFixedBuffer;
    }
    // A failed calloc leaves the pointer null and is raised here with the same code used for a
    // failed _recalloc.
    if (*ppBuff == null) {
      bko(-2147024882);
    }
  }

  internal static void bkn() {
    // Builds an HRESULT-style code from the thread's last error. Values that are zero or negative
    // as int pass through unchanged, while positive ones keep their low 16 bits combined with
    // 0x80070000. Example: error 5 becomes 0x80070005.
    uint error = GetLastError();
    uint hr;
    if ((int)error <= 0) {
      hr = error;
    }
    else {
      hr = (error & 65535U) | 2147942400U;
    }
    bko((int)hr);
  }

  internal static void bko(int hr) {
    // One specific code raises an MFC memory exception. Every other code, including non-negative
    // ones, becomes an OLE exception carrying that code.
    if (hr == -2147024882) {
      AfxThrowMemoryException();
    }
    AfxThrowOleException(hr);
  }

  internal unsafe static uint bkr(string_* self) {
    // Returns a fixed maximum regardless of the string passed in.
    return 2147483647U;
  }

  internal unsafe static void* bky(uint _Bytes) {
    // Allocates 35 extra bytes: up to 31 to reach a 32-byte boundary, plus 4 to store the raw
    // block address just below the aligned pointer. Example: a raw block at 0x1004 gives (0x1004 +
    // 35) & ~31 = 0x1020, and 0x1004 is stored at 0x101C.
    uint blockSize = _Bytes + 35U;
    // If the addition wraps around, blockSize is no larger than _Bytes, and that case is raised
    // through bkx.
    if (blockSize <= _Bytes) {
      bkx();
    }
    uint block = (uint)@new(blockSize);
    if (block != 0U) {
      void* aligned = (void*)((block + 35U) & 4294967264U);
      *(uint*)((byte*)aligned - 4) = block;
      return aligned;
    }
    _invalid_parameter_noinfo_noreturn();
    return null;
  }

  internal unsafe static void ble(_String_val_._Bxty* self) {
  }

  internal unsafe static void blf(_String_alloc_* self) {
  }

  internal unsafe static void bll(CCancelDlg* self) {
    dwd((CDialog*)self);
  }

  internal unsafe static AFX_MSGMAP* bln(CCancelDlg* self) {
    return blo();
  }

  internal unsafe static int bls(CDialog* self, uint nIDTemplate, CWnd* pParentWnd) {
    // Narrows the template ID to 16 bits and hands it to the overload that takes a ushort.
    return bls(self, (ushort)nIDTemplate, pParentWnd);
  }

  internal unsafe static void blt(CWnd* self) {
    // The window handle is read as an int at offset 32 of the window object. blt enables the
    // window and blu disables it.
    EnableWindow(*(int*)((byte*)self + 32), 1);
  }

  internal unsafe static void blu(CWnd* self) {
    EnableWindow(*(int*)((byte*)self + 32), 0);
  }

  internal unsafe static void blv(CObject* self, CDumpContext* dc) {
  }

  internal unsafe static void blw(CObject* self) {
  }

  internal unsafe static void blx(CObject* self, CArchive* ar) {
  }

  internal unsafe static void bly(CWnd* self, CDataExchange* pDX) {
  }

  internal unsafe static void blz(void* p) {
    delete(p);
  }

  internal unsafe static CWinApp* AfxGetApp() {
    // The current application pointer is read from offset 4 of the module state.
    return *(CWinApp**)((byte*)AfxGetModuleState() + 4);
  }

  [SecuritySafeCritical]
  internal unsafe static ConfigFax bma(gcroot_ConfigWiz_ConfigFax_* self) {
    return (ConfigFax)((GCHandle)new IntPtr(*(void**)self)).Target;
  }

  [SecuritySafeCritical]
  internal unsafe static string bmb(gcroot_System_String_* self) {
    return (string)((GCHandle)new IntPtr(*(void**)self)).Target;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool bms(CConfigWizApp* self, [MarshalAs(UnmanagedType.U1)] bool bAskRetry, [MarshalAs(UnmanagedType.U1)] bool bIpPbxConfigMode) {
    // The argument list holding "setup" is built only when bIpPbxConfigMode is set, and only the
    // second launch receives it.
    string[] arguments = null;
    if (bIpPbxConfigMode) {
      arguments = new string[]
      {
        "setup"
      };
    }
    bmp(self);
    int result;
    // Both launches run in this order before either result is checked, so a failure of the first
    // does not skip the second. The method returns true only when both report success.
    bool firstStarted = bmw(self, bmo(self, 117U), bAskRetry, null);
    bool secondStarted = bmw(self, bmo(self, 110U), bAskRetry, arguments);
    if (firstStarted && secondStarted) {
      result = 1;
    }
    else {
      result = 0;
    }
    return result != 0;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static gcroot_ConfigWiz_ConfigFax_* bot(gcroot_ConfigWiz_ConfigFax_* self, ConfigFax t) {
    // Setter helpers replace the target of an existing handle, so the matching allocator (bov for
    // this type) must run first.
    GCHandle handle = (GCHandle)new IntPtr(*(void**)self);
    handle.Target = t;
    return self;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static void bou(gcroot_ConfigWiz_ConfigFax_* self) {
    GCHandle handle = (GCHandle)new IntPtr(*(void**)self);
    // Once Free has run, the slot is set to zero, which marks the struct as holding no handle
    // until it is allocated again.
    handle.Free();
    *(int*)self = 0;
  }

  /// <summary>
  /// Allocates a handle with no target and stores it in the struct's first pointer slot,
  /// overwriting whatever was there.
  /// </summary>
  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal unsafe static gcroot_ConfigWiz_ConfigFax_* bov(gcroot_ConfigWiz_ConfigFax_* self) {
    *(void**)self = ((IntPtr)GCHandle.Alloc(null)).ToPointer();
    return self;
  }

  /// <summary>
  /// The trace info helpers follow the same allocate, set, read and free sequence as the ConfigFax
  /// helpers.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static gcroot_SWConfigDataSharedLib_Tracing_STraceInfo_* bow(gcroot_SWConfigDataSharedLib_Tracing_STraceInfo_* self, SWConfigDataSharedLib.Tracing.STraceInfo t) {
    GCHandle handle = (GCHandle)new IntPtr(*(void**)self);
    handle.Target = t;
    return self;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static void box(gcroot_SWConfigDataSharedLib_Tracing_STraceInfo_* self) {
    GCHandle handle = (GCHandle)new IntPtr(*(void**)self);
    handle.Free();
    *(int*)self = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal unsafe static gcroot_SWConfigDataSharedLib_Tracing_STraceInfo_* boy(gcroot_SWConfigDataSharedLib_Tracing_STraceInfo_* self) {
    *(void**)self = ((IntPtr)GCHandle.Alloc(null)).ToPointer();
    return self;
  }

  [SecuritySafeCritical]
  internal unsafe static SWConfigDataSharedLib.Config.SDBConnection boz(gcroot_SWConfigDataSharedLib_Config_SDBConnection__* self) {
    // boz and bpa both read the same handle target and cast it to the connection type.
    return (SWConfigDataSharedLib.Config.SDBConnection)((GCHandle)new IntPtr(*(void**)self)).Target;
  }

  [SecuritySafeCritical]
  internal unsafe static SWConfigDataSharedLib.Config.SDBConnection bpa(gcroot_SWConfigDataSharedLib_Config_SDBConnection__* self) {
    return (SWConfigDataSharedLib.Config.SDBConnection)((GCHandle)new IntPtr(*(void**)self)).Target;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static void bpb(gcroot_SWConfigDataSharedLib_Config_SDBConnection__* self) {
    GCHandle handle = (GCHandle)new IntPtr(*(void**)self);
    handle.Free();
    *(int*)self = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal unsafe static gcroot_SWConfigDataSharedLib_Config_SDBConnection__* bpc(gcroot_SWConfigDataSharedLib_Config_SDBConnection__* self) {
    *(void**)self = ((IntPtr)GCHandle.Alloc(null)).ToPointer();
    return self;
  }

  [SecuritySafeCritical]
  internal unsafe static ServiceController[] bpd(gcroot_System_ServiceProcess_ServiceController___* self) {
    // bpd and bpe both return the service controller array held by the handle, or null if no
    // target has been set.
    return (ServiceController[])((GCHandle)new IntPtr(*(void**)self)).Target;
  }

  [SecuritySafeCritical]
  internal unsafe static ServiceController[] bpe(gcroot_System_ServiceProcess_ServiceController___* self) {
    return (ServiceController[])((GCHandle)new IntPtr(*(void**)self)).Target;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static gcroot_System_ServiceProcess_ServiceController___* bpf(gcroot_System_ServiceProcess_ServiceController___* self, ServiceController[] t) {
    GCHandle handle = (GCHandle)new IntPtr(*(void**)self);
    handle.Target = t;
    return self;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static void bpg(gcroot_System_ServiceProcess_ServiceController___* self) {
    GCHandle handle = (GCHandle)new IntPtr(*(void**)self);
    handle.Free();
    *(int*)self = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal unsafe static gcroot_System_ServiceProcess_ServiceController___* bph(gcroot_System_ServiceProcess_ServiceController___* self) {
    *(void**)self = ((IntPtr)GCHandle.Alloc(null)).ToPointer();
    return self;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static gcroot_System_String_* bpi(gcroot_System_String_* self, string t) {
    GCHandle handle = (GCHandle)new IntPtr(*(void**)self);
    handle.Target = t;
    return self;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static void bpj(gcroot_System_String_* self) {
    GCHandle handle = (GCHandle)new IntPtr(*(void**)self);
    handle.Free();
    *(int*)self = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal unsafe static gcroot_System_String_* bpk(gcroot_System_String_* self) {
    *(void**)self = ((IntPtr)GCHandle.Alloc(null)).ToPointer();
    return self;
  }

  /// <summary>
  /// bpo, bpp and bpq return fixed values whatever the application state.
  /// </summary>
  internal unsafe static uint bpo(CWinApp* self) {
    return 5000U;
  }

  internal unsafe static void* bpp(CWinApp* self) {
    return null;
  }

  internal unsafe static uint bpq(CWinApp* self) {
    return 0U;
  }

  internal unsafe static int bpr(CWinApp* self) {
    // Each of bpr through bpw tests one bit of the flags word at offset 172 and returns the masked
    // value, not 1. For example, bpr yields 32 or 0 and bpw yields 1 or 0.
    return *(int*)((byte*)self + 172) & 32;
  }

  internal unsafe static int bps(CWinApp* self) {
    return *(int*)((byte*)self + 172) & 16;
  }

  internal unsafe static int bpt(CWinApp* self) {
    return *(int*)((byte*)self + 172) & 8;
  }

  internal unsafe static int bpu(CWinApp* self) {
    return *(int*)((byte*)self + 172) & 4;
  }

  internal unsafe static int bpv(CWinApp* self) {
    return *(int*)((byte*)self + 172) & 2;
  }

  internal unsafe static int bpw(CWinApp* self) {
    return *(int*)((byte*)self + 172) & 1;
  }

  internal unsafe static void delete(void* A_0, void* A_1, __clr_placement_new_t A_2) {
  }

  internal unsafe static void* bpx(uint nSize) {
    return @new(nSize);
  }

  internal unsafe static int bpy(CBitmap* self, uint nIDResource) {
    // The identifier is cut to 16 bits and used both to find the resource module for type 2 and to
    // load the bitmap. The loaded handle is attached to the GDI object through dwy.
    ushort resourceId = (ushort)nIDResource;
    return dwy((CGdiObject*)self, (void*)LoadBitmapW(AfxFindResourceHandle(resourceId, 2), resourceId));
  }

  internal unsafe static void bqb(CObject* self) {
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool bqf(CConfigWizPage* self) {
    return true;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal unsafe static bool bqg(CConfigWizPage* self) {
    return true;
  }

  internal unsafe static CRuntimeClass* bqj() {
    return dxw();
  }

  internal unsafe static void brg(CPtrList* self) {
    // Walks the node chain to its end without changing any node, then zeroes the fields at offsets
    // 4, 8, 12 and 16, hands the pointer at offset 20 to dxl and clears it.
    CPtrList.CNode* node = *(CPtrList.CNode**)((byte*)self + 4);
    if (node != null) {
      do {
        node = *(CPtrList.CNode**)node;
      }
      while (node != null);
    }
    *(int*)((byte*)self + 12) = 0;
    *(int*)((byte*)self + 16) = 0;
    *(int*)((byte*)self + 8) = 0;
    *(int*)((byte*)self + 4) = 0;
    dxl(*(void**)((byte*)self + 20));
    *(int*)((byte*)self + 20) = 0;
  }

  internal unsafe static CRuntimeClass* bri() {
    return dyk();
  }

  internal unsafe static void brv(CArchive* ar, CConfigWizPage** pElements, int nCount) {
    // A null array is accepted only when the count is zero.
    if (nCount != 0 && pElements == null) {
      AfxThrowInvalidArgException();
    }
    // Elements move in chunks of at most 536870911 pointers, whose size of 2147483644 bytes still
    // fits a signed int for the pointer advance. Bit 0 of the flags at offset 24 picks the branch:
    // when it is clear, each chunk goes to dxy; when it is set, each chunk goes to dxx, and an
    // archive exception is raised if fewer bytes come back than were requested.
    if ((*(int*)((byte*)ar + 24) & 1) == 0) {
      uint chunk;
      for (uint remaining = (uint)nCount; remaining > 0U; remaining -= chunk) {
        if (remaining >= 536870911U) {
          chunk = 536870911U;
        }
        else {
          chunk = remaining;
        }
        dxy(ar, (void*)pElements, chunk * 4U);
        pElements = (CConfigWizPage**)((byte*)pElements + (int)(chunk * 4U));
      }
    }
    else {
      uint chunk;
      for (uint remaining = (uint)nCount; remaining > 0U; remaining -= chunk) {
        if (remaining >= 536870911U) {
          chunk = 536870911U;
        }
        else {
          chunk = remaining;
        }
        uint byteCount = chunk * 4U;
        if (dxx(ar, (void*)pElements, byteCount) != byteCount) {
          AfxThrowArchiveException(3, null);
          break;
        }
        pElements = (CConfigWizPage**)((byte*)pElements + (int)(chunk * 4U));
      }
    }
  }

  internal unsafe static int brw(CPropertySheet* self) {
    return 1;
  }

  internal unsafe static int brx(CPropertySheet* self, HWND__ * A_0) {
    return 0;
  }

  internal unsafe static AFX_MSGMAP* bsc(CDialogAddKey* self) {
    return bsd();
  }

  internal unsafe static CRuntimeClass* bsp() {
    return dze();
  }

  internal unsafe static void bsu(CDialogConfigureFaxFwd* self, CDataExchange* pDX) {
    // Binds check box 189 to the int at offset 808, edits 637 and 642 to the strings at 812 and
    // 816, and combo box 638's selection index to the int at 820. Each of 637, 638 and 642 is also
    // attached to a control member at offsets 296, 424 and 680.
    DDX_Check(pDX, 189, (int*)((byte*)self + 808));
    DDX_Control(pDX, 636, (CWnd*)((byte*)self + 168));
    DDX_Control(pDX, 641, (CWnd*)((byte*)self + 552));
    DDX_Text(pDX, 637, (CString*)((byte*)self + 812));
    DDX_Text(pDX, 642, (CString*)((byte*)self + 816));
    DDX_CBIndex(pDX, 638, (int*)((byte*)self + 820));
    DDX_Control(pDX, 637, (CWnd*)((byte*)self + 296));
    DDX_Control(pDX, 642, (CWnd*)((byte*)self + 680));
    DDX_Control(pDX, 638, (CWnd*)((byte*)self + 424));
  }

  internal unsafe static AFX_MSGMAP* bsv(CDialogConfigureFaxFwd* self) {
    return bsw();
  }

  internal unsafe static void bsz(CDialogConfigureFaxFwd* self, ref UserFwdEntry entryUserFwd) {
    // Replaces the target of the handle stored at offset 824, so that handle must already be
    // allocated.
    btm((gcroot_UserFwdEntry_*)((byte*)self + 824), entryUserFwd);
  }

  internal unsafe static int bte(CDialogConfigureFaxFwd* self, uint A_0, int A_1) {
    // Calls dyw with the dialog as both window and command target, then returns 0.
    dyw((CWnd*)self, (CCmdTarget*)self, 0);
    return 0;
  }

  internal unsafe static void btk(vector_int_* self) {
    btp(self);
  }

  [SecuritySafeCritical]
  internal unsafe static UserFwdEntry btl(gcroot_UserFwdEntry_* self) {
    return (UserFwdEntry)((GCHandle)new IntPtr(*(void**)self)).Target;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static gcroot_UserFwdEntry_* btm(gcroot_UserFwdEntry_* self, UserFwdEntry t) {
    GCHandle handle = (GCHandle)new IntPtr(*(void**)self);
    handle.Target = t;
    return self;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static void btn(gcroot_UserFwdEntry_* self) {
    GCHandle handle = (GCHandle)new IntPtr(*(void**)self);
    handle.Free();
    *(int*)self = 0;
  }

  [SecuritySafeCritical]
  [DebuggerStepThrough]
  internal unsafe static gcroot_UserFwdEntry_* bto(gcroot_UserFwdEntry_* self) {
    *(void**)self = ((IntPtr)GCHandle.Alloc(null)).ToPointer();
    return self;
  }

  internal unsafe static void btq(vector_int_* self, int* _First, int* _Last) {
  }

  internal unsafe static vector_int_iterator_* btr(vector_int_iterator_* self, int* _Parg, _Container_base0* _Pvector) {
    *(int**)self = _Parg;
    return self;
  }

  internal unsafe static uint btw(vector_int_* self, uint _Newsize) {
    // The new capacity is 1.5 times the current one, or _Newsize if that is larger, capped at
    // 1073741823 elements, the limit btx checks before multiplying by 4. Example: capacity 10
    // grows to 15, but a request for 20 gives 20.
    uint capacity = (uint)((*(int*)((byte*)self + 8) - *(int*)self) >> 2);
    uint half = capacity >> 1;
    uint result;
    // Comparing capacity with the cap minus half avoids overflow in capacity plus half.
    if (capacity > 1073741823U - half) {
      result = 1073741823U;
    }
    else {
      uint grown = half + capacity;
      uint chosen;
      if (grown >= _Newsize) {
        chosen = grown;
      }
      else {
        chosen = _Newsize;
      }
      result = chosen;
    }
    return result;
  }

  internal unsafe static int* btx(allocator_int_* self, uint _Count) {
    // Counts above the cap are raised through bkx, so the byte count stays within 32 bits.
    // Requests of 4096 bytes or more go to the aligned allocator bky, smaller ones to plain new,
    // and zero returns null.
    if (_Count > 1073741823U) {
      bkx();
    }
    uint byteCount = _Count * 4U;
    void* block;
    if (byteCount >= 4096U) {
      block = bky(byteCount);
    }
    else if (byteCount != 0U) {
      block = @new(byteCount);
    }
    else {
      block = null;
    }
    return (int*)block;
  }

  internal unsafe static int* bty(int* _First, int* _Last, int* _Dest, allocator_int_* _Al) {
    // Copies raw bytes with memmove, so the ranges may overlap, and returns the pointer just past
    // the last copied element.
    int byteCount = (int)((byte*)_Last - (byte*)_First);
    memmove((void*)_Dest, (void*)_First, (uint)byteCount);
    return (int*)((byte*)_Dest + (byteCount >> 2) * 4);
  }

  /// <summary>
  /// Sets all four coordinates to zero and returns the same rectangle.
  /// </summary>
  internal unsafe static CRect* btz(CRect* self) {
    *(int*)self = 0;
    *(int*)((byte*)self + 4) = 0;
    *(int*)((byte*)self + 8) = 0;
    *(int*)((byte*)self + 12) = 0;
    return self;
  }

  internal unsafe static AFX_MSGMAP* bug(CDialogDbError* self) {
    return buh();
  }

  internal unsafe static AFX_MSGMAP* buq(CDialogDbWarning* self) {
    return bur();
  }

  internal unsafe static AFX_MSGMAP* bva(CDialogEditFeatureFallback* self) {
    return bvb();
  }

  internal unsafe static AFX_MSGMAP* bvn(CDialogUserPassword* self) {
    return bvo();
  }

  internal unsafe static void bvu(_Ref_count_base* self) {
  }

  internal unsafe static void* bvw(_Ref_count_base* self, type_info* A_0) {
    return null;
  }

  internal unsafe static void bvz(DISM* self, Feature* f) {
  }

  internal unsafe static void bwa(DISM* self, Command* c) {
  }

  internal unsafe static void bwf(DefaultHelper* self) {
  }

  internal unsafe static void bwg(Helper* self) {
  }

  internal unsafe static void bwl(sbyte* c) {
    if (!(c == null)) {
      dvw((void*)c);
    }
  }

  internal unsafe static uint bwm(DISM* self, sbyte* text, sbyte* pattern) {
    // Counts matches that do not overlap: each new search starts just past the previous match.
    // Example: "aaaa" with pattern "aa" gives 2, not 3.
    uint count = 0U;
    sbyte* match = strstr(text, pattern);
    if (!(match == null)) {
      do {
        count += 1U;
        // The pattern length is measured again after every match by scanning for its terminator.
        sbyte* patternEnd = pattern;
        if (*pattern != 0) {
          do {
            patternEnd++;
          }
          while (*patternEnd != 0);
        }
        match = strstr(match + (patternEnd - pattern), pattern);
      }
      while (!(match == null));
    }
    return count;
  }

  internal unsafe static void bwu(basic_string_char* self) {
    uint buffer = *(uint*)((byte*)self + 4);
    if (buffer != 0U) {
      bvv(buffer);
    }
  }

  internal unsafe static void bwx(basic_string_wchar* self) {
    uint buffer = *(uint*)((byte*)self + 4);
    if (buffer != 0U) {
      bvv(buffer);
    }
  }

  internal unsafe static void bxg(Command* self, char* name) {
    if (!(name == null)) {
      // The name field holds 100 wide characters at offset 0, and copying at most 99 leaves room
      // for the terminator. A null argument keeps the existing value.
      wcsncpy_s((char*)self, 100U, name, 99U);
    }
  }

  internal unsafe static char* bxh(Command* self) {
    return (char*)self;
  }

  internal unsafe static void bxi(Command* self, char* dir) {
    if (!(dir == null)) {
      // The directory field starts at byte 200, right after the name, and holds 260 characters.
      wcsncpy_s((char*)((byte*)self + 200), 260U, dir, 259U);
    }
  }

  internal unsafe static char* bxj(Command* self) {
    return (char*)((byte*)self + 200);
  }

  internal unsafe static void bxk(Command* self, char* @params) {
    if (!(@params == null)) {
      // The parameter field starts at byte 720, right after the 520 bytes of the directory, and
      // holds 200 characters.
      wcsncpy_s((char*)((byte*)self + 720), 200U, @params, 199U);
    }
  }

  internal unsafe static char* bxl(Command* self) {
    return (char*)((byte*)self + 720);
  }

  internal unsafe static uint bxn(CommandLauncher* self) {
    return 0U;
  }

  internal unsafe static basic_string_char_array_33_* bxr(Feature* self) {
    // bxr and bxs return containers embedded at offsets 4 and 16 of the feature object.
    return (basic_string_char_array_33_*)((byte*)self + 4);
  }

  internal unsafe static basic_string_char_array_* bxs(Feature* self) {
    return (basic_string_char_array_*)((byte*)self + 16);
  }

  internal unsafe static void bxv(basic_string_char_* self) {
    // Releases the string's heap block at offset 4 through bvv when one is set. bwu and bwx do the
    // same for their string types.
    uint buffer = *(uint*)((byte*)self + 4);
    if (buffer != 0U) {
      bvv(buffer);
    }
  }

  internal unsafe static basic_string_char_* bxw(basic_string_char_array_* self, basic_string_char_* value) {
    // Offset 4 marks the end of the used elements and offset 8 the end of storage, as byl's
    // capacity calculation reads them. With spare room the value goes to bxx; otherwise byg
    // receives the end position with the value.
    uint last = *(uint*)((byte*)self + 4);
    if ((int)last != *(int*)((byte*)self + 8)) {
      return bxx(self, value);
    }
    int position = (int)last;
    return byg(self, position, value);
  }

  internal unsafe static void bxz(basic_string_char_array_33_* self) {
    byb(self);
  }

  internal unsafe static void byc(basic_string_char_array_* self, basic_string_char_* _First, basic_string_char_* _Last) {
    if (!(_First == _Last)) {
      // Each element is 8 bytes with its heap pointer at offset 4, and every nonzero pointer in
      // the range is released through bvv.
      basic_string_char_* cursor = (basic_string_char_*)((byte*)_First + 4);
      do {
        uint buffer = *(uint*)cursor;
        if (buffer != 0U) {
          bvv(buffer);
        }
        cursor = (basic_string_char_*)((byte*)cursor + 8);
      }
      while ((basic_string_char_*)((byte*)cursor - 4) != _Last);
    }
  }

  internal unsafe static void bye(basic_string_char_array_33_* self, char** _First, char** _Last) {
  }

  internal unsafe static uint byl(basic_string_char_array_* self, uint _Newsize) {
    // Uses the same 1.5x growth as btw, but for 8-byte elements, so the cap is 536870911 elements,
    // matching bym's limit. Example: capacity 4 grows to 6.
    uint capacity = (uint)((*(int*)((byte*)self + 8) - *(int*)self) >> 3);
    uint half = capacity >> 1;
    uint result;
    if (capacity > 536870911U - half) {
      result = 536870911U;
    }
    else {
      uint grown = half + capacity;
      uint chosen;
      if (grown >= _Newsize) {
        chosen = grown;
      }
      else {
        chosen = _Newsize;
      }
      result = chosen;
    }
    return result;
  }

  internal unsafe static basic_string_char_* bym(allocator_basic_string_char_array_* self, uint _Count) {
    // Uses the same allocation rule as btx, scaled for 8-byte elements.
    if (_Count > 536870911U) {
      bkx();
    }
    uint byteCount = _Count * 8U;
    void* block;
    if (byteCount >= 4096U) {
      block = bky(byteCount);
    }
    else if (byteCount != 0U) {
      block = @new(byteCount);
    }
    else {
      block = null;
    }
    return (basic_string_char_*)block;
  }

  internal unsafe static uint byp(basic_string_char_array_33_* self, uint _Newsize) {
    // Uses the same growth rule and cap as btw, here for 4-byte pointer elements.
    uint capacity = (uint)((*(int*)((byte*)self + 8) - *(int*)self) >> 2);
    uint half = capacity >> 1;
    uint result;
    if (capacity > 1073741823U - half) {
      result = 1073741823U;
    }
    else {
      uint grown = half + capacity;
      uint chosen;
      if (grown >= _Newsize) {
        chosen = grown;
      }
      else {
        chosen = _Newsize;
      }
      result = chosen;
    }
    return result;
  }

  internal unsafe static char** byq(allocator_basic_string_char_* self, uint _Count) {
    if (_Count > 1073741823U) {
      bkx();
    }
    uint byteCount = _Count * 4U;
    void* block;
    if (byteCount >= 4096U) {
      block = bky(byteCount);
    }
    else if (byteCount != 0U) {
      block = @new(byteCount);
    }
    else {
      block = null;
    }
    return (char**)block;
  }

  internal unsafe static char** bys(char** _First, char** _Last, char** _Dest, allocator_basic_string_char_* _Al) {
    // Uses the same byte copy as bty, applied to arrays of character pointers.
    int byteCount = (int)((byte*)_Last - (byte*)_First);
    memmove((void*)_Dest, (void*)_First, (uint)byteCount);
    return (char**)((byte*)_Dest + (byteCount >> 2) * 4);
  }

  internal unsafe static void byt(basic_string_char_vector_* self) {
    // Steps from the first element to the end pointer at offset 4 in 8-byte strides and releases
    // each element's nonzero heap pointer. The element storage itself is not freed here.
    basic_string_char_* last = *(basic_string_char_**)((byte*)self + 4);
    for (basic_string_char_* cursor = *(basic_string_char_**)self; cursor != last; cursor = (basic_string_char_*)((byte*)cursor + 8)) {
      uint buffer = *(uint*)((byte*)cursor + 4);
      if (buffer != 0U) {
        bvv(buffer);
      }
    }
  }
}
