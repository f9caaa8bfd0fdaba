/*
 * Declares, as extern methods only, the native functions that managed code in the program calls.
 * They cover C runtime memory, string, file, locale and time functions; C++ runtime support for
 * exceptions, allocation, dynamic casts and thread-safe static initialization; two KERNEL32.dll
 * pointer-encoding calls; and a large set of calls on COIN matrix, vector, factorization, model,
 * message, I/O and presolve types. Nearly all arguments are raw pointers, so every caller must
 * pass memory that is fixed or natively allocated and sized as the native side expects. Many names
 * are overloaded, and C# resolves them from the argument types at compile time. The static fields
 * at the end are pinned so that their addresses can be handed to native code.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    /// <summary>
    /// Reverses EncodePointer: a value encoded earlier in the same process comes back as the
    /// original pointer, so the two calls work as a pair and encoded values must not cross process
    /// boundaries. The ReliabilityContract promises no state corruption and guaranteed success,
    /// which permits the call inside a constrained execution region. SuppressUnmanagedCodeSecurity
    /// drops the per-call permission stack walk.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer"), SecurityCritical, SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern unsafe void* DecodePointer(void* _Ptr);

    /// <summary>
    /// Returns p0 transformed with a value held by the current process, so a stored pointer cannot
    /// be used as is. Only DecodePointer in the same process turns it back into the usable address.
    /// It carries the same reliability contract as DecodePointer, so both can be used during
    /// cleanup paths that must not fail.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer"), SecurityCritical, SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern unsafe void* EncodePointer(void* _Ptr);

    /// <summary>
    /// Allocates p0 bytes of uninitialized memory and returns null when the request cannot be met.
    /// Blocks from here go back through free, never through the delete overloads. The size is a
    /// 64-bit unsigned value, so a negative count wraps: (ulong)(long)-1 becomes
    /// 18446744073709551615 and the call returns null. SetLastError makes the marshaller save the
    /// thread's last error after the call, and it can be read with Marshal.GetLastWin32Error.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* malloc(ulong p0);
    /// <summary>
    /// Invokes the C runtime's invalid-parameter handler and does not return to its caller, so any
    /// statement placed after a call to it is unreachable in practice.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    /// <summary>
    /// Takes a CoinPackedMatrix pointer and a byte-string pointer. These declarations have no
    /// DllImport: MethodImplOptions.Unmanaged marks the body as native code, and PreserveSig keeps
    /// the signature exactly as written, with no return-value translation. The sbyte* must point at
    /// memory that cannot move during the call, such as a fixed block or a native allocation.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ivm(CoinPackedMatrix* p0, sbyte* p1);

    /// <summary>
    /// Takes two CoinArrayWithLength pointers and returns a third. A second overload takes the
    /// array plus two ints. The argument types decide which one runs: passing null as the second
    /// argument selects this form, because null cannot convert to int.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinArrayWithLength* ivn(CoinArrayWithLength* p0, CoinArrayWithLength* p1);

    /// <summary>
    /// Two-pointer form on CoinOneMessage. The four-argument overload of the same name takes an
    /// int, a single sbyte and an sbyte*, so argument count alone separates them.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinOneMessage* ivo(CoinOneMessage* p0, CoinOneMessage* p1);

    /// <summary>
    /// Takes a single CoinOneMessage pointer and returns nothing, so any result can only be
    /// observed through the pointed-to object.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ivp(CoinOneMessage* p0);

    /// <summary>
    /// Releases a block obtained from malloc or strdup. Passing null does nothing. After the call
    /// the pointer must not be read, written or freed again.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void free(void* p0);

    /// <summary>
    /// Takes no arguments and returns an int size from the C++ exception runtime, which makes it a
    /// buffer size rather than an index.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    /// <summary>
    /// Raises a C++ exception whose object is at p0 and whose type description is p1. Control never
    /// comes back to the caller, so p0 must stay valid until a handler has taken the exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    /// <summary>
    /// Returns an int from a CoinMessageHandler. PreserveSig passes that int back unchanged,
    /// without treating it as an HRESULT.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ivq(CoinMessageHandler* p0);

    /// <summary>
    /// First of two overloads sharing this name. This form takes a second handler pointer; the next
    /// one takes only the target, so the argument count picks the entry.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* ivr(CoinMessageHandler* p0, CoinMessageHandler* p1);

    /// <summary>
    /// Single-argument overload of the previous name, returning a handler pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* ivr(CoinMessageHandler* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ivs(CoinMessageHandler* p0);

    /// <summary>
    /// Same shape as the two-argument overload above, handler in and handler out. The two are
    /// separate entries and are not interchangeable.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* ivt(CoinMessageHandler* p0, CoinMessageHandler* p1);

    /// <summary>
    /// Passes an int into a handler with no result. The value crosses the boundary as a 32-bit
    /// signed integer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ivu(CoinMessageHandler* p0, int p1);

    /// <summary>
    /// Takes one untyped pointer and returns an int. It is one of several C++ exception runtime
    /// entries in this class, along with the register, unregister and filter calls.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);

    /// <summary>
    /// Takes the same kind of untyped pointer plus an int flag. The register and unregister calls
    /// are meant to bracket the handling of one exception object.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    /// <summary>
    /// Takes three untyped pointers and an int, and returns an int. The result is a filter value
    /// used by the runtime's exception dispatch, not a count.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// Copies at most p2 bytes from p1 into p0 and returns p0. If the source is shorter, the rest
    /// of the p2 bytes are filled with zeros. If it is as long or longer, no terminator is written:
    /// copying "abcdef" with p2 = 4 leaves "abcd" with no zero byte after it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* strncpy(sbyte* p0, sbyte* p1, ulong p2);

    /// <summary>
    /// Destroys the exception_ptr storage at p0 and releases its share of the held exception. The
    /// storage must have been filled first, for example by __ExceptionPtrCopy, and must not be used
    /// afterwards.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __ExceptionPtrDestroy(void* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0, ulong p1);

    /// <summary>
    /// Copies exception message data from p0 into p1. When the source owns its text, the
    /// destination gets its own copy, so each data block needs its own __std_exception_destroy.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    /// <summary>
    /// Takes a single byte-string pointer. It is declared through DllImport with Cdecl like the C
    /// runtime functions, not as a direct native method.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ivv(sbyte* p0);

    /// <summary>
    /// Copies the exception_ptr at p1 into p0, with the destination first, so both refer to the
    /// same exception. Each copy must later be passed to __ExceptionPtrDestroy.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __ExceptionPtrCopy(void* p0, void* p1);

    /// <summary>
    /// The @ prefix lets the C# keyword serve as the method name. It allocates p0 bytes through the
    /// C++ allocation operator, which reports failure by raising a C++ exception rather than by
    /// returning null. Blocks from it go back through delete, never free.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* @new(ulong p0);

    /// <summary>
    /// Takes two untyped pointers and returns an int. It is the registering half of the register
    /// and unregister pair declared in this class.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    /// <summary>
    /// Copies p2 bytes from p1 to p0 even when the regions overlap, and returns p0. Shifting a
    /// 10-byte buffer right by 2 with memmove(buf + 2, buf, 8) is valid here, where a
    /// non-overlapping copy would not be.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* memmove(void* p0, void* p1, ulong p2);

    /// <summary>
    /// Takes an untyped pointer and a 64-bit size. A one-argument overload of the same name follows
    /// later, and the argument count selects the entry.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ivw(void* p0, ulong p1);

    /// <summary>
    /// Releases the message copy held by the data block at p0. It is called once for each block
    /// filled by __std_exception_copy.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __std_exception_destroy(__std_exception_data* p0);

    /// <summary>
    /// Returns a bool marshalled as a single byte (U1). Zero reads as false and any other byte as
    /// true. Without U1, a DllImport bool would be read as a four-byte value.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bool ivx(std.ios_base* p0);

    /// <summary>
    /// Takes a std.ios_base pointer and returns an int read directly from the native side.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ivy(std.ios_base* p0);

    /// <summary>
    /// One-argument form returns a long. The two-argument overload below also passes a long in, and
    /// an int argument such as 6 widens to long implicitly when that form is used.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe long ivz(std.ios_base* p0);

    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe long ivz(std.ios_base* p0, long p1);

    /// <summary>
    /// Overloaded with an int form further down. The compiler prefers an exact match, so iwa(p, 3)
    /// binds to the int entry and iwa(p, 3.0) to this double entry. An int variable goes to the
    /// double form only if the int overload is removed.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.et* iwa(std.et* p0, double p1);

    /// <summary>
    /// Returns one signed byte, range -128 to 127. A raw value of 200 arrives as -56, so cast it to
    /// byte to read it as 200.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte iwb(std.ew* p0);

    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ev* iwc(std.ew* p0);

    /// <summary>
    /// Passes an int and a one-byte bool. The U1 marshalling sends true as 1 and false as 0 in a
    /// single byte.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iwd(std.ew* p0, int p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    /// <summary>
    /// Takes and returns the same pointer type, so the result of one call can be passed straight
    /// into the next.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.et* iwe(std.et* p0);

    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iwf(std.et* p0);

    /// <summary>
    /// Converts from a std.ew pointer to a std.et pointer. The two types are distinct, so the
    /// result cannot be passed where a std.ew* is expected without a cast.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.et* iwg(std.ew* p0);

    /// <summary>
    /// Takes a single sbyte by value, so a C# char must be cast explicitly: char converts
    /// implicitly to int but not to sbyte.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int iwh(std.ev* p0, sbyte p1);

    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.et* iwi(std.et* p0, sbyte p1);

    /// <summary>
    /// Takes a byte buffer with a 64-bit length and returns a 64-bit value. The buffer pointer must
    /// reach at least as many bytes as the native side reads for that length.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe long iwj(std.ev* p0, sbyte* p1, long p2);

    /// <summary>
    /// Takes and returns one sbyte. Values above 127 cannot be passed without a wrapping cast:
    /// (sbyte)200 is -56.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte iwk(std.ew* p0, sbyte p1);

    /// <summary>
    /// Takes two CoinPackedMatrix pointers and returns nothing. The argument order follows the
    /// native declaration, and swapping the two still compiles, because both have the same type.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iwl(CoinPackedMatrix* p0, CoinPackedMatrix* p1);

    /// <summary>
    /// Single-argument form of iwm. Six overloads share this name, distinguished by count and type:
    /// a lone matrix, two matrices, two matrices with int arrays, two matrices with ints and a
    /// bool, and three forms that start with a bool and raw arrays.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPackedMatrix* iwm(CoinPackedMatrix* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iwn(CoinPackedMatrix* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* iwo(ulong p0);

    /// <summary>
    /// Performs a C++ dynamic_cast on the object at p0. p2 and p3 describe the source and target
    /// types, and p1 is an offset to the object's function-table pointer. When p4 is 0, a failed
    /// cast returns null; when it is nonzero, failure raises a C++ bad_cast exception instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* __RTDynamicCast(void* p0, int p1, void* p2, void* p3, int p4);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0);

    /// <summary>
    /// Takes no arguments and returns a one-byte bool. The U1 marshalling reads only the low byte
    /// of the native result.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern bool iwp();

    /// <summary>
    /// One-argument overload of ivw, selected whenever no size is passed.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ivw(void* p0);

    /// <summary>
    /// Ends the process abnormally without running atexit handlers and without flushing C streams,
    /// unlike exit.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    /// <summary>
    /// The CoinIndexedVector calls that follow all take the vector pointer first. This one takes
    /// only the vector and returns nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iwq(CoinIndexedVector* p0);

    /// <summary>
    /// Takes two vector pointers and returns one. jvx has the same shape but is a separate entry,
    /// so the two names cannot be substituted for each other.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinIndexedVector* iwr(CoinIndexedVector* p0, CoinIndexedVector* p1);

    /// <summary>
    /// Passes an int and a double for a vector. jbr further down has the same parameter types but
    /// is its own entry.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iws(CoinIndexedVector* p0, int p1, double p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iwt(CoinIndexedVector* p0, int p1);

    /// <summary>
    /// Three overloads of iwu exist: (vector, vector), (vector) and (vector, int). A literal 0
    /// selects the int form, because C# does not convert 0 to a pointer. null selects this
    /// two-vector form, because null cannot become an int.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinIndexedVector* iwu(CoinIndexedVector* p0, CoinIndexedVector* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinIndexedVector* jvx(CoinIndexedVector* p0, CoinIndexedVector* p1);

    /// <summary>
    /// One-argument overload of iwu, returning a vector pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinIndexedVector* iwu(CoinIndexedVector* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iwv(CoinIndexedVector* p0);

    /// <summary>
    /// Int overload matching the double one above. An int literal or variable resolves here.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.et* iwa(std.et* p0, int p1);

    /// <summary>
    /// Passes two ints and a double array for a matrix. The pointer must stay fixed for the whole
    /// call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iww(CoinPackedMatrix* p0, int p1, int p2, double* p3);

    /// <summary>
    /// Two ints, a double and a one-byte bool. The bool travels as U1, 1 for true and 0 for false.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iwx(CoinPackedMatrix* p0, int p1, int p2, double p3, [MarshalAs(UnmanagedType.U1)] bool p4);

    /// <summary>
    /// Same as the previous call without the double. Argument count keeps the two from being
    /// confused.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iwy(CoinPackedMatrix* p0, int p1, int p2, [MarshalAs(UnmanagedType.U1)] bool p3);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iwz(CoinPackedMatrix* p0, int p1, int p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ixa(CoinPackedMatrix* p0);

    /// <summary>
    /// ixb and ixc work on CoinOslFactorization; ixb takes one pointer and ixc takes two. Each
    /// returns a pointer of the same type as its first argument.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinOslFactorization* ixb(CoinOslFactorization* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinOslFactorization* ixc(CoinOslFactorization* p0, CoinOslFactorization* p1);

    /// <summary>
    /// Two overloads of ixd on CoinFactorization, one with a second pointer and one without.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinFactorization* ixd(CoinFactorization* p0, CoinFactorization* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinFactorization* ixd(CoinFactorization* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ixe(CoinFactorization* p0);

    /// <summary>
    /// Same two-pointer shape as the first ixd overload, under a different name, so the two are not
    /// interchangeable.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinFactorization* ixf(CoinFactorization* p0, CoinFactorization* p1);

    /// <summary>
    /// gie sets an int and gpf and gpg each set a double on a CoinFactorization. Mixing them up
    /// compiles only when the argument converts: an int passed to gpf widens silently to double.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void gie(CoinFactorization* p0, int p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void gpf(CoinFactorization* p0, double p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void gpg(CoinFactorization* p0, double p1);

    /// <summary>
    /// Takes a factorization, a vector, an int, a double, a one-byte bool and a second double, and
    /// returns an int status. The two doubles sit in fixed positions, so swapping them compiles but
    /// changes the meaning.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ixg(CoinFactorization* p0, CoinIndexedVector* p1, int p2, double p3, [MarshalAs(UnmanagedType.U1)] bool p4, double p5);

    /// <summary>
    /// ixh, ixi, ixj and ixk take a factorization with two or three CoinIndexedVector pointers and
    /// return an int. ixi and ixj also take a trailing one-byte bool.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ixh(CoinFactorization* p0, CoinIndexedVector* p1, CoinIndexedVector* p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ixi(CoinFactorization* p0, CoinIndexedVector* p1, CoinIndexedVector* p2, [MarshalAs(UnmanagedType.U1)] bool p3);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ixj(CoinFactorization* p0, CoinIndexedVector* p1, CoinIndexedVector* p2, CoinIndexedVector* p3, [MarshalAs(UnmanagedType.U1)] bool p4);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ixk(CoinFactorization* p0, CoinIndexedVector* p1, CoinIndexedVector* p2);

    /// <summary>
    /// Same three-vector shape as ixj, but it returns nothing and ends with an int instead of a
    /// bool.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ixl(CoinFactorization* p0, CoinIndexedVector* p1, CoinIndexedVector* p2, CoinIndexedVector* p3, int p4);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ixm(CoinFactorization* p0);

    /// <summary>
    /// Passes an int and an int array. The array pointer must be fixed, or native, for as long as
    /// the call runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ixn(CoinFactorization* p0, int p1, int* p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ixo(CoinFactorization* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ixp(CoinFactorization* p0, int p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ixq(CoinFactorization* p0, int p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ixr(CoinFactorization* p0);

    /// <summary>
    /// Four ints follow the factorization pointer. Because all of them are int, the compiler cannot
    /// catch an argument in the wrong position.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ixs(CoinFactorization* p0, int p1, int p2, int p3, int p4);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ixt(CoinFactorization* p0, int p1, int p2);

    /// <summary>
    /// Returns an int from a factorization with no other input.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ixu(CoinFactorization* p0);

    /// <summary>
    /// Takes a factorization, a vector, an int and a double, and returns an int. The same mix
    /// appears in ixg without its bool and second double.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ixv(CoinFactorization* p0, CoinIndexedVector* p1, int p2, double p3);

    /// <summary>
    /// ixw and ixx cover CoinDenseFactorization, in one-pointer and two-pointer forms.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinDenseFactorization* ixw(CoinDenseFactorization* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinDenseFactorization* ixx(CoinDenseFactorization* p0, CoinDenseFactorization* p1);

    /// <summary>
    /// gqb and gqc each pass a double into a CoinOtherFactorization, which is a different pointer
    /// type from CoinFactorization, so gpf and gpg cannot take its place.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void gqb(CoinOtherFactorization* p0, double p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void gqc(CoinOtherFactorization* p0, double p1);

    /// <summary>
    /// ixy and ixz cover CoinSimpFactorization, in the same one-pointer and two-pointer pattern as
    /// the other factorization types.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinSimpFactorization* ixy(CoinSimpFactorization* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinSimpFactorization* ixz(CoinSimpFactorization* p0, CoinSimpFactorization* p1);

    /// <summary>
    /// Three-argument form of iya with a CoinMessages pointer. The two-argument form near the end
    /// of the class drops that pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* iya(CoinMessageHandler* p0, int p1, CoinMessages* p2);

    /// <summary>
    /// iyb has six overloads that differ only in the second argument: CoinMessageMarker by value,
    /// sbyte, double, int, sbyte* and std.dk*. Each returns the handler pointer type, so calls can
    /// be nested. A literal 5 picks the int form, 1.5f picks double because float widens only to
    /// double, and 'x' picks int because char does not convert to sbyte. Reaching the sbyte form
    /// needs a cast such as (sbyte)5.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* iyb(CoinMessageHandler* p0, CoinMessageMarker p1);

    /// <summary>
    /// Single-byte overload of iyb. It is only reached with an sbyte-typed argument.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* iyb(CoinMessageHandler* p0, sbyte p1);

    /// <summary>
    /// Double overload of iyb. It takes float and double arguments, but not int literals, which
    /// prefer the int form.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* iyb(CoinMessageHandler* p0, double p1);

    /// <summary>
    /// Int overload of iyb. char, short and int arguments land here.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* iyb(CoinMessageHandler* p0, int p1);

    /// <summary>
    /// The kq calls that follow all take a kq pointer first. iyc and iyg take nothing else.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyc(kq* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe kq* iyd(kq* p0, kq* p1);

    /// <summary>
    /// Returns a double pointer for a kq and an int. The result points into native memory, so it is
    /// read through unsafe code rather than copied.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* iye(kq* p0, int p1);

    /// <summary>
    /// iyf has three overloads: (kq, kq), (kq, int, double) and (kq, int, double*). iyf(k, 3, 2)
    /// picks the double form, because int converts to double but not to a pointer. iyf(k, 3, null)
    /// picks the double* form.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe kq* iyf(kq* p0, kq* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe kq* iyf(kq* p0, int p1, double p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyg(kq* p0);

    /// <summary>
    /// Four-argument overload of ivo. A single sbyte sits before an sbyte* string pointer, and the
    /// two are not interchangeable, since a pointer cannot convert to sbyte.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinOneMessage* ivo(CoinOneMessage* p0, int p1, sbyte p2, sbyte* p3);

    /// <summary>
    /// iyh has an (int) form here and a (CoinMessages*) form further down. A literal 0 selects this
    /// one, and null selects the pointer form.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessages* iyh(CoinMessages* p0, int p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyi(CoinMessages* p0);

    /// <summary>
    /// Takes an index-like int and a CoinOneMessage pointer, the same two-part argument pattern as
    /// iyk with a string pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyj(CoinMessages* p0, int p1, CoinOneMessage* p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyk(CoinMessages* p0, int p1, sbyte* p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyl(CoinMessages* p0);

    /// <summary>
    /// Takes a CoinModel, an int, an int array, a double array, two doubles and a byte string. The
    /// two arrays must be fixed for the whole call, and the string pointer must point at
    /// zero-terminated bytes if the native side reads it as text.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iym(CoinModel* p0, int p1, int* p2, double* p3, double p4, double p5, sbyte* p6);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyn(CoinModel* p0, int p1, sbyte* p2);

    /// <summary>
    /// Passes two doubles for an int key on a model. As with ixs, same-typed neighbours can be
    /// swapped without any compiler error.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyo(CoinModel* p0, int p1, double p2, double p3);

    /// <summary>
    /// iyp has a string form here and a double form next. A null third argument selects this form,
    /// because double cannot be null.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyp(CoinModel* p0, int p1, sbyte* p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyp(CoinModel* p0, int p1, double p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyq(CoinModel* p0, int p1, sbyte* p2);

    /// <summary>
    /// Passes a one-byte bool for an int key on a model.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyr(CoinModel* p0, int p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    /// <summary>
    /// Returns a double for an int key on a model.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double iys(CoinModel* p0, int p1);

    /// <summary>
    /// Returns a byte-string pointer from the model. new string(ptr) on an sbyte* reads up to the
    /// first zero byte, so the text must be terminated.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* iyt(CoinModel* p0, int p1);

    /// <summary>
    /// Fills or reads through a matrix and a double array and returns an int. The double array must
    /// stay fixed during the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int iyu(CoinModel* p0, CoinPackedMatrix* p1, double* p2);

    /// <summary>
    /// Takes three raw arrays, two int and one double, and returns an int. Every pointer must be
    /// fixed before the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int iyv(CoinModel* p0, int* p1, int* p2, double* p3);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyw(CoinModel* p0, int* p1, int* p2, int* p3, double* p4);

    /// <summary>
    /// Takes seven double** and int** out-slots. Each needs the address of a caller's pointer
    /// variable, such as &amp;rowLower, not the array itself, so that native code can store a
    /// pointer back into it.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int iyx(CoinModel* p0, double** p1, double** p2, double** p3, double** p4, double** p5, int** p6, double** p7);

    /// <summary>
    /// Takes and returns a CoinModel pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinModel* iyy(CoinModel* p0);

    /// <summary>
    /// iyz and iza each pass a double into a matrix, and izb passes one and returns an int.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iyz(CoinPackedMatrix* p0, double p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void iza(CoinPackedMatrix* p0, double p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int izb(CoinPackedMatrix* p0, double p1);

    /// <summary>
    /// Takes two matrices and returns one. It has the same shape as the two-matrix iwm overload,
    /// but it is a separate entry.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPackedMatrix* izc(CoinPackedMatrix* p0, CoinPackedMatrix* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void izd(CoinPackedMatrix* p0);

    /// <summary>
    /// Eight-parameter iwm overload: a one-byte bool, three ints, then a double array and three int
    /// arrays. All four arrays must be pinned for the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPackedMatrix* iwm(CoinPackedMatrix* p0, [MarshalAs(UnmanagedType.U1)] bool p1, int p2, int p3, int p4, double* p5, int* p6, int* p7, int* p8);

    /// <summary>
    /// Passes a one-byte bool into a handler; izf reads a one-byte bool back.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ize(CoinMessageHandler* p0, [MarshalAs(UnmanagedType.U1)] bool p1);

    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bool izf(CoinMessageHandler* p0);

    /// <summary>
    /// String overload of iyb. String literals must first be encoded to zero-terminated bytes and
    /// pinned, because C# strings are UTF-16.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* iyb(CoinMessageHandler* p0, sbyte* p1);

    /// <summary>
    /// izg, izh and izi cover CoinModelHash, in one-pointer, void and two-pointer forms.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinModelHash* izg(CoinModelHash* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void izh(CoinModelHash* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinModelHash* izi(CoinModelHash* p0, CoinModelHash* p1);

    /// <summary>
    /// izj through izn each return a double pointer from a CoinMpsIO. The pointers refer to native
    /// memory and are read through unsafe code.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* izj(CoinMpsIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* izk(CoinMpsIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* izl(CoinMpsIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* izm(CoinMpsIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* izn(CoinMpsIO* p0);

    /// <summary>
    /// Returns a matrix pointer from a CoinMpsIO.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPackedMatrix* izo(CoinMpsIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* izp(CoinMpsIO* p0);

    /// <summary>
    /// izq and izr each take an int and return a byte-string pointer. Both need the same
    /// zero-terminator care when read as text.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* izq(CoinMpsIO* p0, int p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* izr(CoinMpsIO* p0, int p1);

    /// <summary>
    /// Returns a single double from a CoinMpsIO.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double izs(CoinMpsIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* izt(CoinMpsIO* p0);

    /// <summary>
    /// Takes a matrix, a double, five double arrays, one byte array and two sbyte** out-slots. The
    /// out-slots take the address of a caller's sbyte* variable.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void izu(CoinMpsIO* p0, CoinPackedMatrix* p1, double p2, double* p3, double* p4, double* p5, sbyte* p6, double* p7, double* p8, sbyte** p9, sbyte** p10);

    /// <summary>
    /// izv and izw each pass one byte string into a CoinMpsIO.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void izv(CoinMpsIO* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void izw(CoinMpsIO* p0, sbyte* p1);

    /// <summary>
    /// Takes two byte strings and returns an int. izy adds a trailing one-byte bool and is
    /// otherwise the same shape.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int izx(CoinMpsIO* p0, sbyte* p1, sbyte* p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int izy(CoinMpsIO* p0, sbyte* p1, sbyte* p2, [MarshalAs(UnmanagedType.U1)] bool p3);

    /// <summary>
    /// Takes a string, three ints, a matrix, an int and a CoinSet pointer, and returns an int. The
    /// CoinSet pointer must point at native-compatible memory.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int izz(CoinMpsIO* p0, sbyte* p1, int p2, int p3, int p4, CoinPackedMatrix* p5, int p6, CoinSet* p7);

    /// <summary>
    /// Takes a string, three pointer out-slots (int**, int**, double**) and a trailing int, and
    /// returns an int. Native code writes pointers back through the slots.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jaa(CoinMpsIO* p0, sbyte* p1, int** p2, int** p3, double** p4, int p5);

    /// <summary>
    /// jab, jac and jad cover a CoinMpsIO: one returns a pointer, one returns nothing, and one
    /// attaches a CoinMessageHandler argument.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMpsIO* jab(CoinMpsIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jac(CoinMpsIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jad(CoinMpsIO* p0, CoinMessageHandler* p1);

    /// <summary>
    /// Passes a byte string into a CoinBaseModel, which is a distinct pointer type from CoinModel.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jae(CoinBaseModel* p0, sbyte* p1);

    /// <summary>
    /// jaf and jag take a CoinBuild, an int, two or three double arrays and two out-slots, and
    /// return an int. The extra double array in jag shifts the out-slots one place to the right.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jaf(CoinBuild* p0, int p1, double* p2, double* p3, int** p4, double** p5);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jag(CoinBuild* p0, int p1, double* p2, double* p3, double* p4, int** p5, double** p6);

    /// <summary>
    /// Pointer overload of iyh, chosen when a CoinMessages pointer or null is passed.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessages* iyh(CoinMessages* p0, CoinMessages* p1);

    /// <summary>
    /// Two CoinMessages pointers in and one out, like iyh's pointer form but a separate entry.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessages* jah(CoinMessages* p0, CoinMessages* p1);

    /// <summary>
    /// Closes the stream from fopen and returns 0 on success or EOF on failure. The _iobuf pointer
    /// must not be used afterwards, even when the call fails.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int fclose(_iobuf* p0);

    /// <summary>
    /// Passes a CoinMessages.Language value. It is an enum passed by value, so it crosses as its
    /// underlying integer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessage* jai(CoinMessage* p0, CoinMessages.Language p1);

    /// <summary>
    /// Opens the file named by p0 in the mode p1, both as zero-terminated byte strings, and returns
    /// null on failure. Each stream it returns needs one fclose.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe _iobuf* fopen(sbyte* p0, sbyte* p1);

    /// <summary>
    /// Fills the __timeb64 at p0 with the current time in seconds plus milliseconds. The pointer
    /// must reach a whole __timeb64.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _ftime64(__timeb64* p0);

    /// <summary>
    /// Returns processor clock ticks since the process started, or -1 when no time is available.
    /// Elapsed seconds are the difference of two readings divided by CLOCKS_PER_SEC.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern int clock();

    /// <summary>
    /// Takes two std.dk pointers and returns a one-byte bool. U1 marshalling reads only the low
    /// byte.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bool fileCoinReadable(std.dk* p0, std.dk* p1);

    /// <summary>
    /// Takes a bool, three ints, four pointer out-slots and two trailing ints. Native code writes
    /// array pointers back through the out-slots.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jaj(CoinPackedMatrix* p0, [MarshalAs(UnmanagedType.U1)] bool p1, int p2, int p3, int p4, double** p5, int** p6, int** p7, int** p8, int p9, int p10);

    /// <summary>
    /// Takes a CoinPackedVector, an int, an int array, a double array and a bool. The two arrays
    /// must stay fixed during the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPackedVector* jak(CoinPackedVector* p0, int p1, int* p2, double* p3, [MarshalAs(UnmanagedType.U1)] bool p4);

    /// <summary>
    /// jal and jam each have a raw-array form returning int and a CoinPackedVectorBase** form
    /// returning void. Passing an int* as the third argument selects the array form.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jal(CoinPackedMatrix* p0, int p1, int* p2, int* p3, double* p4, int p5);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jal(CoinPackedMatrix* p0, int p1, CoinPackedVectorBase** p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jam(CoinPackedMatrix* p0, int p1, int* p2, int* p3, double* p4, int p5);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jam(CoinPackedMatrix* p0, int p1, CoinPackedVectorBase** p2);

    /// <summary>
    /// jan and jao each pass an int and an int array into a matrix.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jan(CoinPackedMatrix* p0, int p1, int* p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jao(CoinPackedMatrix* p0, int p1, int* p2);

    /// <summary>
    /// jap and jaq each take a double and return an int.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jap(CoinPackedMatrix* p0, double p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jaq(CoinPackedMatrix* p0, double p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jar(CoinPackedMatrix* p0, CoinPackedMatrix* p1);

    /// <summary>
    /// Takes an int and three raw arrays, two int and one double.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jas(CoinPackedMatrix* p0, int p1, int* p2, int* p3, double* p4);

    /// <summary>
    /// iwm overload with a second matrix, an int, an int array, another int and another int array.
    /// Each int sits right before its array.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPackedMatrix* iwm(CoinPackedMatrix* p0, CoinPackedMatrix* p1, int p2, int* p3, int p4, int* p5);

    /// <summary>
    /// iwm overload with two ints and a one-byte bool after the second matrix.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPackedMatrix* iwm(CoinPackedMatrix* p0, CoinPackedMatrix* p1, int p2, int p3, [MarshalAs(UnmanagedType.U1)] bool p4);

    /// <summary>
    /// Overload of ivn with two ints. Literal integers select this form, and null selects the
    /// two-array form.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinArrayWithLength* ivn(CoinArrayWithLength* p0, int p1, int p2);

    /// <summary>
    /// Takes a CoinArrayWithLength and returns nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jat(CoinArrayWithLength* p0);

    /// <summary>
    /// Writes p0, then a colon and space, then the message for the current errno value to standard
    /// error. If p0 is null or empty, only the message is written.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void perror(sbyte* p0);

    /// <summary>
    /// Double-array overload of iyf, chosen by a double* or null third argument.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe kq* iyf(kq* p0, int p1, double* p2);

    /// <summary>
    /// Many presolve calls take a CoinPresolveMatrix and a CoinPresolveAction and return a
    /// CoinPresolveAction. Because the return type matches the second argument, calls can be
    /// threaded, each receiving the previous result.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jau(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    /// <summary>
    /// Takes an int array, a presolvehlink array and an int. Both arrays must stay fixed during the
    /// call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void presolve_make_memlists(int* p0, presolvehlink* p1, int p2);

    /// <summary>
    /// jav passes one double into a matrix, and jaw passes two double arrays.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jav(CoinPackedMatrix* p0, double p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jaw(CoinPackedMatrix* p0, double* p1, double* p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPackedMatrix* iwm(CoinPackedMatrix* p0, CoinPackedMatrix* p1);

    /// <summary>
    /// Takes only the presolve matrix and returns nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void transferCosts(CoinPresolveMatrix* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jax(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    /// <summary>
    /// Presolve step with an extra double array after the action pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jay(CoinPresolveMatrix* p0, CoinPresolveAction* p1, double* p2);

    /// <summary>
    /// Takes a CoinPostsolveMatrix, which is a different type from the presolve matrix taken by the
    /// surrounding calls.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jaz(CoinPostsolveMatrix* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jba(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    /// <summary>
    /// Takes a bool* argument. Each C# bool occupies one byte, so the array is walked in one-byte
    /// steps.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jbb(CoinPresolveMatrix* p0, CoinPresolveAction* p1, bool* p2);

    /// <summary>
    /// Presolve step with an extra int array.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jbc(CoinPresolveMatrix* p0, CoinPresolveAction* p1, int* p2);

    /// <summary>
    /// jbd through jbg each take only a presolve matrix and return nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jbd(CoinPresolveMatrix* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jbe(CoinPresolveMatrix* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jbf(CoinPresolveMatrix* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jbg(CoinPresolveMatrix* p0);

    /// <summary>
    /// jbh through jbm share the matrix-plus-action shape and return a new action pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jbh(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jbi(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jbj(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jbk(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jbl(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jbm(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    /// <summary>
    /// Takes a CoinPrePostsolveMatrix, a third matrix type distinct from both the presolve and
    /// postsolve ones.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jbn(CoinPrePostsolveMatrix* p0);

    /// <summary>
    /// testRedundant and make_fixed have the same matrix-plus-action shape as the unnamed presolve
    /// calls.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* testRedundant(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* make_fixed(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    /// <summary>
    /// Deletes the file named by p0, a zero-terminated byte string, and returns 0 on success or a
    /// nonzero value on failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int @remove(sbyte* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jbo(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    /// <summary>
    /// drop_zero_coefficients, jbo, jbp and jbq keep the matrix-plus-action pattern.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* drop_zero_coefficients(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jbp(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPresolveAction* jbq(CoinPresolveMatrix* p0, CoinPresolveAction* p1);

    /// <summary>
    /// Same types as iws: a vector, an int and a double.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jbr(CoinIndexedVector* p0, int p1, double p2);

    /// <summary>
    /// Takes an int and two parallel arrays, int and double. Both must be fixed for the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jbs(CoinIndexedVector* p0, int p1, int* p2, double* p3);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jbt(CoinIndexedVector* p0);

    /// <summary>
    /// Widest iwm overload: the eight-parameter form plus two trailing doubles.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPackedMatrix* iwm(CoinPackedMatrix* p0, [MarshalAs(UnmanagedType.U1)] bool p1, int p2, int p3, int p4, double* p5, int* p6, int* p7, int* p8, double p9, double p10);

    /// <summary>
    /// Reads up to p2 items of p1 bytes each into p0 and returns the number of whole items read.
    /// Asking for 10 items of 8 bytes returns 10 on success and fewer at end of file or on error,
    /// so the bytes read are the result times p1.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ulong fread(void* p0, ulong p1, ulong p2, _iobuf* p3);

    /// <summary>
    /// Two-argument overload of iya, without the CoinMessages pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* iya(CoinMessageHandler* p0, int p1);

    /// <summary>
    /// Passes a one-byte bool to a handler and returns the handler pointer type.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* jbu(CoinMessageHandler* p0, [MarshalAs(UnmanagedType.U1)] bool p1);

    /// <summary>
    /// Passes an int to a CoinWarmStartBasis and returns a pointer of the same type.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinWarmStartBasis* jbv(CoinWarmStartBasis* p0, int p1);

    /// <summary>
    /// jbw takes only a factorization, while hzh, jbx and hzi each pass one int to it.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jbw(CoinFactorization* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void hzh(CoinFactorization* p0, int p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jbx(CoinFactorization* p0, int p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void hzi(CoinFactorization* p0, int p1);

    /// <summary>
    /// Writes p2 items of p1 bytes each from p0 and returns how many whole items were written. A
    /// result below p2 means a write error.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ulong fwrite(void* p0, ulong p1, ulong p2, _iobuf* p3);

    /// <summary>
    /// jby through jcr work on CoinLpIO. jby returns a pointer, jbz returns nothing, jca returns a
    /// string pointer, and jcb through jcf return double pointers into native memory.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinLpIO* jby(CoinLpIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jbz(CoinLpIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* jca(CoinLpIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* jcb(CoinLpIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* jcc(CoinLpIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* jcd(CoinLpIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* jce(CoinLpIO* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* jcf(CoinLpIO* p0);

    /// <summary>
    /// Returns a matrix pointer from a CoinLpIO.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPackedMatrix* jcg(CoinLpIO* p0);

    /// <summary>
    /// jch and jci each take an int and return a byte-string pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* jch(CoinLpIO* p0, int p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* jci(CoinLpIO* p0, int p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* jcj(CoinLpIO* p0);

    /// <summary>
    /// jck and jcl each pass a double, and jcm and jcn each pass an int.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jck(CoinLpIO* p0, double p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jcl(CoinLpIO* p0, double p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jcm(CoinLpIO* p0, int p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jcn(CoinLpIO* p0, int p1);

    /// <summary>
    /// Takes a matrix, three double arrays, a byte array and two more double arrays. All six arrays
    /// must be pinned.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jco(CoinLpIO* p0, CoinPackedMatrix* p1, double* p2, double* p3, double* p4, sbyte* p5, double* p6, double* p7);

    /// <summary>
    /// Takes two sbyte** out-slots, each needing the address of a caller's sbyte* variable.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jcp(CoinLpIO* p0, sbyte** p1, sbyte** p2);

    /// <summary>
    /// Takes a C stream from fopen or __acrt_iob_func, a double, two ints and a one-byte bool, and
    /// returns an int. The stream must still be open when called.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jcq(CoinLpIO* p0, _iobuf* p1, double p2, int p3, int p4, [MarshalAs(UnmanagedType.U1)] bool p5);

    /// <summary>
    /// Passes a single byte string into a CoinLpIO.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jcr(CoinLpIO* p0, sbyte* p1);

    /// <summary>
    /// Returns the C runtime stream for index p0: 0 gives stdin, 1 gives stdout and 2 gives stderr.
    /// These streams are not closed with fclose by callers.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe _iobuf* __acrt_iob_func(uint p0);

    /// <summary>
    /// Runs atexit handlers, flushes and closes C streams, then ends the process with status p0. It
    /// does not return.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern void exit(int p0);

    /// <summary>
    /// jcs passes two double arrays into a matrix, and jct passes a second matrix, an int and an
    /// int array.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jcs(CoinPackedMatrix* p0, double* p1, double* p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jct(CoinPackedMatrix* p0, CoinPackedMatrix* p1, int p2, int* p3);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jcu(CoinPackedMatrix* p0);

    /// <summary>
    /// Takes a byte string and an int, and returns a byte-string pointer. It is declared through
    /// DllImport with Cdecl, like the C runtime entries.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* jvw(sbyte* p0, int p1);

    /// <summary>
    /// Parses a leading decimal number from p0. "3.5e2x" gives 350.0, and text with no number gives
    /// 0.0. The decimal separator follows the locale set by setlocale.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double atof(sbyte* p0);

    /// <summary>
    /// Skips leading whitespace, reads an optional sign and digits, and stops at the first
    /// non-digit: "42abc" gives 42 and "abc" gives 0. A value outside the int range is undefined in
    /// C.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int atoi(sbyte* p0);

    /// <summary>
    /// Takes two strings, a double array, two byte arrays and two std.dv pointers, each followed by
    /// an int. Each pointer must be fixed for the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jcv(CoinMpsIO* p0, sbyte* p1, sbyte* p2, double* p3, byte* p4, byte* p5, std.dv* p6, int p7, std.dv* p8, int p9);

    /// <summary>
    /// Compares at most p2 bytes and returns a negative, zero or positive int. "abcX" and "abcY"
    /// with p2 = 3 compare equal and give 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strncmp(sbyte* p0, sbyte* p1, ulong p2);

    /// <summary>
    /// Reads at most p1 - 1 bytes into p0, stops after a newline (which it keeps), and always adds
    /// a terminator. An 80-byte buffer holds up to 79 characters. It returns null at end of file
    /// before any byte is read, or on error.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* fgets(sbyte* p0, int p1, _iobuf* p2);

    /// <summary>
    /// Takes two ints, a double and an output byte buffer. The buffer must be large enough for
    /// whatever the native side writes.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void CoinConvertDouble(int p0, int p1, double p2, sbyte* p3);

    /// <summary>
    /// Adds to a CoinBuild with an int, an int array, a double array and two doubles. jcx returns a
    /// CoinBuild pointer and jcy returns nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jcw(CoinBuild* p0, int p1, int* p2, double* p3, double p4, double p5);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinBuild* jcx(CoinBuild* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jcy(CoinBuild* p0);

    /// <summary>
    /// Returns the lowercase form of p0, or p0 unchanged if it is not an uppercase letter. The
    /// argument must be EOF or a value in the unsigned char range, so a negative sbyte such as -60
    /// must first be cast through byte.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern int tolower(int p0);

    /// <summary>
    /// Returns a malloc-allocated copy of the zero-terminated string p0, or null when memory runs
    /// out. The copy is released with free.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* strdup(sbyte* p0);

    /// <summary>
    /// Sets the locale category p0 to the name in p1 and returns the resulting locale name, or null
    /// if the request cannot be met. Passing null for p1 queries the locale without changing it.
    /// The setting changes how atof reads decimal points.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* setlocale(int p0, sbyte* p1);

    /// <summary>
    /// Takes a double array and an int. The array must hold at least as many elements as the native
    /// side writes for that int.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void coin_init_random_vec(double* p0, int p1);

    /// <summary>
    /// Int overload of iwu, chosen by an int argument, including the literal 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinIndexedVector* iwu(CoinIndexedVector* p0, int p1);

    /// <summary>
    /// jcz and jda each return an int from a CoinModel.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jcz(CoinModel* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jda(CoinModel* p0);

    /// <summary>
    /// iwm overload with a bool, two int arrays, a double array and an int. It is distinct from the
    /// eight-parameter form, which takes three ints first.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinPackedMatrix* iwm(CoinPackedMatrix* p0, [MarshalAs(UnmanagedType.U1)] bool p1, int* p2, int* p3, double* p4, int p5);

    /// <summary>
    /// The CoinStructuredModel calls come next. jdb takes a CoinModel, two ints and an sbyte**
    /// out-slot, and returns an int.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jdb(CoinStructuredModel* p0, CoinModel* p1, int p2, int p3, sbyte** p4);

    /// <summary>
    /// jdc and jdd each take a std.dk pointer and return an int.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jdc(CoinStructuredModel* p0, std.dk* p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jdd(CoinStructuredModel* p0, std.dk* p1);

    /// <summary>
    /// Takes a CoinModelInfo2, two ints and five double** out-slots, and returns a CoinModelInfo2
    /// pointer. Each out-slot takes the address of a caller's double* variable.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinModelInfo2* imu(CoinStructuredModel* p0, CoinModelInfo2* p1, int p2, int p3, double** p4, double** p5, double** p6, double** p7, double** p8);

    /// <summary>
    /// jde takes an int and jdf takes a CoinModelInfo2 pointer, and both return a CoinModel
    /// pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinModel* jde(CoinStructuredModel* p0, int p1);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinModel* jdf(CoinStructuredModel* p0, CoinModelInfo2* p1);

    /// <summary>
    /// Passes a CoinModel and an int into a structured model. jdh returns a pointer of the same
    /// type, and jdi returns nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jdg(CoinStructuredModel* p0, CoinModel* p1, int p2);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinStructuredModel* jdh(CoinStructuredModel* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jdi(CoinStructuredModel* p0);

    /// <summary>
    /// std.dk overload of iyb.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CoinMessageHandler* iyb(CoinMessageHandler* p0, std.dk* p1);

    /// <summary>
    /// Returns one double from a factorization.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double jdj(CoinFactorization* p0);

    /// <summary>
    /// Attaches a CoinMessageHandler to a CoinBaseModel.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jdk(CoinBaseModel* p0, CoinMessageHandler* p1);

    /// <summary>
    /// Passes two ints into a CoinMessages.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void jdl(CoinMessages* p0, int p1, int p2);

    /// <summary>
    /// Takes a factorization, a matrix, two int arrays and a double, and returns an int.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int jdm(CoinFactorization* p0, CoinPackedMatrix* p1, int* p2, int* p3, double p4);

    /// <summary>
    /// Returns a double pointer for an int on an indexed vector. The result points into native
    /// memory.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double* jdn(CoinIndexedVector* p0, int p1);

    /// <summary>
    /// Receives the exception pointers for a structured exception and returns a filter code during
    /// frame unwinding.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Calls the current C++ terminate handler, which by default ends the process through abort. It
    /// does not return.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    /// <summary>
    /// Returns an untyped pointer that identifies the current fiber. It is a value to compare, not
    /// memory to read.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    /// <summary>
    /// Runs the C runtime exit-time cleanup, including atexit handlers and stream flushing, but
    /// leaves the process running, unlike exit.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    /// <summary>
    /// Suspends the calling thread for at least p0 milliseconds. Sleep(0) gives up the rest of the
    /// current time slice.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged), DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    /// <summary>
    /// Initializes the runtime's stack-protection check value. It has to run before any native
    /// function that relies on that value returns.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    /// <summary>
    /// Waits for another thread to finish initializing a function-local static, with p0 as a time
    /// limit in milliseconds. _Init_thread_notify wakes such waiters.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_wait(uint p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_notify();

    /// <summary>
    /// _Init_thread_lock and _Init_thread_unlock bracket the check of a local static's
    /// initialization state. Each lock call needs a matching unlock.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_unlock();

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_lock();

    /// <summary>
    /// FixedAddressValueType keeps this static at one address for its whole lifetime, so a pointer
    /// taken with &amp; can be passed to native code and stays valid while the collector moves
    /// other objects. Every field below carries the same attribute.
    /// </summary>
    [FixedAddressValueType]
    internal static int fig;

    /// <summary>
    /// One of four static fields of type e.Progress: fii, fik, fis and fiu.
    /// </summary>
    [FixedAddressValueType]
    internal static e.Progress fii;

    [FixedAddressValueType]
    internal static e.Progress fik;

    /// <summary>
    /// Like fig, this int starts at 0, because static fields are zero-initialized.
    /// </summary>
    [FixedAddressValueType]
    internal static int fip;

    /// <summary>
    /// Starts as false until first assigned, as static bool fields do.
    /// </summary>
    [FixedAddressValueType]
    internal static bool fir;

    [FixedAddressValueType]
    internal static e.Progress fis;

    [FixedAddressValueType]
    internal static e.Progress fiu;

    /// <summary>
    /// Pointer to a function-pointer slot. Dereferencing it once gives a delegate*&lt;void&gt; that
    /// is called with no arguments and returns nothing, so the slot must hold a valid function
    /// before any call through it.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Untyped static pointer, null until assigned. It has to be cast to a concrete pointer type
    /// before its target is read.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* fkv;

    [FixedAddressValueType]
    internal static int fkw;

    /// <summary>
    /// 64-bit unsigned count, the same width as the size parameters of malloc, memmove and fread.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;

    /// <summary>
    /// Same pointer-to-function-pointer type as __onexitend_app_domain, and also null until
    /// assigned.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;
}
