/*
 * Provides a C-style entry layer over a simplex model and its solve options, plus small pointer,
 * allocation, comparison and arithmetic helpers. Most Clp_* entry points read the first 8 bytes of
 * the Clp_Simplex handle as the inner model address and pass it to one routine. The ClpSolve_*
 * entry points cast the Clp_Solve handle to ClpSolve and forward to it. Every allocator here uses
 * one size rule: requests of 4096 bytes or more go to fxn, nonzero smaller ones to @new, and zero
 * yields null. The clone helpers allocate a fixed-size block, construct from a source, and free
 * the block again if construction throws.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ClpSolver
{
    internal partial class Module1
    {
        /// <summary>
        /// Placement form: the size is not used and the caller's storage comes back unchanged, so
        /// building an object into it allocates nothing.
        /// </summary>
        internal static unsafe void* @new(ulong _Size, void* _Where) => _Where;

        /// <summary>
        /// fme, fmf and fmh return the largest int, long and double values as limits.
        /// </summary>
        internal static int fme() => int.MaxValue;

        internal static long fmf() => long.MaxValue;

        /// <summary>
        /// This is the smallest positive normalized double, about 2.2e-308. Subnormal values lie
        /// below it, so it is not the smallest positive double overall.
        /// </summary>
        internal static double fmg() => 2.2250738585072014E-308;

        internal static double fmh() => double.MaxValue;

        /// <summary>
        /// Destroys the exception holder in place through the runtime hook. The storage that self
        /// points to is not freed here.
        /// </summary>
        internal static unsafe void fmm(std.exception_ptr* self) => __ExceptionPtrDestroy(self);

        /// <summary>
        /// Copy-assignment: __ExceptionPtrCopy overwrites self with a copy of _Rhs, and self is
        /// returned so that assignments can be chained.
        /// </summary>
        [SpecialName]
        internal static unsafe std.exception_ptr* fmn(std.exception_ptr* self, std.exception_ptr* _Rhs)
        {
            __ExceptionPtrCopy((void*)self, (void*)_Rhs);
            return (std.exception_ptr*)self;
        }

        /// <summary>
        /// Uses memmove, so the source and destination ranges may overlap. _First1 is the
        /// destination and is also the return value.
        /// </summary>
        internal static unsafe sbyte* fmr(sbyte* _First1, sbyte* _First2, ulong _Count) => (sbyte*)memmove((void*)_First1, (void*)_First2, _Count);

        /// <summary>
        /// Copies one byte from _Right into _Left.
        /// </summary>
        internal static unsafe void fms(sbyte* _Left, sbyte* _Right) => *_Left = *_Right;

        /// <summary>
        /// There is nothing to release for this container base, so the call does nothing.
        /// </summary>
        internal static unsafe void fmt(std._Container_base0* self)
        {
        }

        /// <summary>
        /// Assignment that sets the first 8-byte field of self to zero and returns self. The target
        /// ends up with no link and does not share the link held by other.
        /// </summary>
        [SpecialName]
        internal static unsafe std._Container_base12* fmu(std._Container_base12* self, std._Container_base12* other)
        {
            *(long*)self = 0L;
            return (std._Container_base12*)self;
        }

        /// <summary>
        /// The parent's first 8-byte field is copied into the iterator only when a parent is given.
        /// With a null parent the iterator keeps its previous contents.
        /// </summary>
        internal static unsafe void fmx(std._Iterator_base12* self, std._Container_base12* _Parent)
        {
            if (_Parent != null)
            {
                *(long*)self = *(long*)_Parent;
            }
        }

        /// <summary>
        /// Returns the count as given. No element-size scaling happens here, and fnb does the same
        /// for a length.
        /// </summary>
        internal static ulong fmy(ulong _Count) => _Count;

        internal static unsafe void* fmz(ulong _Bytes) => @new(_Bytes);

        internal static ulong fnb(ulong _Len) => _Len;

        /// <summary>
        /// Copies the first 4-byte field of rhs into self and returns self for chaining.
        /// </summary>
        [SpecialName]
        internal static unsafe CoinThreadRandom* fnu(CoinThreadRandom* self, CoinThreadRandom* rhs)
        {
            *(int*)self = *(int*)rhs;
            return (CoinThreadRandom*)self;
        }

        /// <summary>
        /// This assignment leaves self unchanged and returns it.
        /// </summary>
        [SpecialName]
        internal static unsafe std.du* fnv(std.du* self, std.du* other) => (std.du*)self;

        /// <summary>
        /// Returns the first 4-byte field of the message object.
        /// </summary>
        internal static unsafe int foa(CoinOneMessage* self) => *(int*)self;

        /// <summary>
        /// fpi and fpj both read the first 8-byte field of the model as a double, so the two always
        /// return the same value.
        /// </summary>
        internal static unsafe double fpi(ClpModel* self) => *(double*)self;

        internal static unsafe double fpj(ClpModel* self) => *(double*)self;

        /// <summary>
        /// This assignment and each typed array assignment down to fsd cast both sides to
        /// CoinArrayWithLength, delegate to the shared assignment ivn, and return self. The typed
        /// versions add no behaviour of their own.
        /// </summary>
        [SpecialName]
        internal static unsafe CoinDoubleArrayWithLength* frw(CoinDoubleArrayWithLength* self, CoinDoubleArrayWithLength* rhs)
        {
            ivn((CoinArrayWithLength*)self, (CoinArrayWithLength*)rhs);
            return (CoinDoubleArrayWithLength*)self;
        }

        [SpecialName]
        internal static unsafe CoinFactorizationDoubleArrayWithLength* frx(CoinFactorizationDoubleArrayWithLength* self, CoinFactorizationDoubleArrayWithLength* rhs)
        {
            ivn((CoinArrayWithLength*)self, (CoinArrayWithLength*)rhs);
            return (CoinFactorizationDoubleArrayWithLength*)self;
        }

        [SpecialName]
        internal static unsafe CoinFactorizationLongDoubleArrayWithLength* fry(CoinFactorizationLongDoubleArrayWithLength* self, CoinFactorizationLongDoubleArrayWithLength* rhs)
        {
            ivn((CoinArrayWithLength*)self, (CoinArrayWithLength*)rhs);
            return (CoinFactorizationLongDoubleArrayWithLength*)self;
        }

        [SpecialName]
        internal static unsafe CoinIntArrayWithLength* frz(CoinIntArrayWithLength* self, CoinIntArrayWithLength* rhs)
        {
            ivn((CoinArrayWithLength*)self, (CoinArrayWithLength*)rhs);
            return (CoinIntArrayWithLength*)self;
        }

        [SpecialName]
        internal static unsafe CoinBigIndexArrayWithLength* fsa(CoinBigIndexArrayWithLength* self, CoinBigIndexArrayWithLength* rhs)
        {
            ivn((CoinArrayWithLength*)self, (CoinArrayWithLength*)rhs);
            return (CoinBigIndexArrayWithLength*)self;
        }

        [SpecialName]
        internal static unsafe CoinUnsignedIntArrayWithLength* fsb(CoinUnsignedIntArrayWithLength* self, CoinUnsignedIntArrayWithLength* rhs)
        {
            ivn((CoinArrayWithLength*)self, (CoinArrayWithLength*)rhs);
            return (CoinUnsignedIntArrayWithLength*)self;
        }

        [SpecialName]
        internal static unsafe CoinVoidStarArrayWithLength* fsc(CoinVoidStarArrayWithLength* self, CoinVoidStarArrayWithLength* rhs)
        {
            ivn((CoinArrayWithLength*)self, (CoinArrayWithLength*)rhs);
            return (CoinVoidStarArrayWithLength*)self;
        }

        [SpecialName]
        internal static unsafe CoinArbitraryArrayWithLength* fsd(CoinArbitraryArrayWithLength* self, CoinArbitraryArrayWithLength* rhs)
        {
            ivn((CoinArrayWithLength*)self, (CoinArrayWithLength*)rhs);
            return (CoinArbitraryArrayWithLength*)self;
        }

        /// <summary>
        /// These three return fixed numbers and do not depend on any model.
        /// </summary>
        internal static int Clp_VersionMajor() => 1;
        internal static int Clp_VersionMinor() => 17;
        internal static int Clp_VersionRelease() => 9999;

        /// <summary>
        /// Teardown for an 1800-byte simplex object. iaf always runs first. Bit 0 of flags decides
        /// whether the block is also freed, so one routine serves objects held in place and objects
        /// on the heap. self is returned even after it is freed, so callers must not dereference
        /// the result in that case.
        /// </summary>
        internal static unsafe void* ftd(ClpSimplex* self, uint flags)
        {
            iaf(self);
            if ((flags & 1U) != 0)
            {
                delete(self, 1800UL);
            }
            return (void*)self;
        }

        /// <summary>
        /// The Clp_Simplex handle keeps the inner model address in its first 8 bytes. This wrapper
        /// and those below read that field and pass it on as a long.
        /// </summary>
        internal static unsafe void Clp_loadQuadraticObjective(Clp_Simplex* model, int numberColumns, int* start, int* column, double* element)
        {
            hbx(*(long*)model, numberColumns, start, column, element);
        }

        /// <summary>
        /// Turns the C-style int flags into bools, so any nonzero value counts as true. For
        /// example, keepNames 5 and ignoreErrors 0 become true and false.
        /// </summary>
        internal static unsafe int Clp_readMps(Clp_Simplex* model, sbyte* filename, int keepNames, int ignoreErrors)
        {
            byte keep, ignore;
            ignore = (byte)((ignoreErrors != 0) ? 1 : 0);
            keep = (byte)((keepNames != 0) ? 1 : 0);
            return icp(*(long*)model, filename, keep != 0, ignore != 0);
        }

        /// <summary>
        /// The writer's status code is returned unchanged.
        /// </summary>
        internal static unsafe int Clp_writeMps(Clp_Simplex* model, sbyte* filename, int formatType, int numberAcross, double objSense) => hcm(*(long*)model, filename, formatType, numberAcross, objSense);

        internal static unsafe void Clp_copyInIntegerInformation(Clp_Simplex* model, sbyte* information)
        {
            hbp(*(long*)model, information);
        }

        internal static unsafe void Clp_deleteIntegerInformation(Clp_Simplex* model)
        {
            hbu(*(long*)model);
        }

        /// <summary>
        /// Both new sizes go to ifg exactly as received.
        /// </summary>
        internal static unsafe void Clp_resize(Clp_Simplex* model, int newNumberRows, int newNumberColumns)
        {
            ifg(*(long*)model, newNumberRows, newNumberColumns);
        }

        /// <summary>
        /// number is meant to give how many entries which holds. Both values are passed on as they
        /// are.
        /// </summary>
        internal static unsafe void Clp_deleteRows(Clp_Simplex* model, int number, int* which)
        {
            han(*(long*)model, number, which);
        }

        /// <summary>
        /// The new rows arrive in compressed form: rowStarts, columns and elements go to har
        /// without any copy or check here.
        /// </summary>
        internal static unsafe void Clp_addRows(Clp_Simplex* model, int number, double* rowLower, double* rowUpper, int* rowStarts, int* columns, double* elements) => har(*(long*)model, number, rowLower, rowUpper, rowStarts, columns, elements);

        internal static unsafe void Clp_deleteColumns(Clp_Simplex* model, int number, int* which)
        {
            hao(*(long*)model, number, which);
        }

        internal static unsafe void Clp_addColumns(Clp_Simplex* model, int number, double* columnLower, double* columnUpper, double* objective, int* columnStarts, int* rows, double* elements) => hat(*(long*)model, number, columnLower, columnUpper, objective, columnStarts, rows, elements);

        /// <summary>
        /// This chg* wrapper and the four after it each hand over one caller-owned array pointer
        /// without copying it.
        /// </summary>
        internal static unsafe void Clp_chgRowLower(Clp_Simplex* model, double* rowLower)
        {
            hau(*(long*)model, rowLower);
        }

        internal static unsafe void Clp_chgRowUpper(Clp_Simplex* model, double* rowUpper)
        {
            hav(*(long*)model, rowUpper);
        }

        internal static unsafe void Clp_chgColumnLower(Clp_Simplex* model, double* columnLower)
        {
            haw(*(long*)model, columnLower);
        }

        internal static unsafe void Clp_chgColumnUpper(Clp_Simplex* model, double* columnUpper)
        {
            hax(*(long*)model, columnUpper);
        }

        internal static unsafe void Clp_chgObjCoefficients(Clp_Simplex* model, double* objIn)
        {
            hay(*(long*)model, objIn);
        }

        internal static unsafe void Clp_dropNames(Clp_Simplex* model)
        {
            hbt(*(long*)model);
        }

        /// <summary>
        /// Tolerance and limit setters pass the value on without any range check at this layer.
        /// </summary>
        internal static unsafe void Clp_setPrimalTolerance(Clp_Simplex* model, double value)
        {
            gzm(*(long*)model, value);
        }

        internal static unsafe void Clp_setDualTolerance(Clp_Simplex* model, double value)
        {
            gzn(*(long*)model, value);
        }

        internal static unsafe void Clp_setDualObjectiveLimit(Clp_Simplex* model, double value)
        {
            hcj(*(long*)model, value);
        }

        internal static unsafe void Clp_setObjectiveOffset(Clp_Simplex* model, double value)
        {
            hck(*(long*)model, value);
        }

        internal static unsafe void Clp_setMaximumIterations(Clp_Simplex* model, int value)
        {
            hbb(*(long*)model, value);
        }

        internal static unsafe void Clp_setMaximumSeconds(Clp_Simplex* model, double value)
        {
            hbc(*(long*)model, value);
        }

        /// <summary>
        /// Maps the bool result to 1 or 0 for C callers. The two objective-limit queries further
        /// down use the same mapping.
        /// </summary>
        internal static unsafe int Clp_hitMaximumIterations(Clp_Simplex* model) => (int)((hbe(*(long*)model) != false) ? 1 : 0);

        /// <summary>
        /// Calls the same routine, gzo, as Clp_setObjSense further down, so the two entry points do
        /// the same thing.
        /// </summary>
        internal static unsafe void Clp_setOptimizationDirection(Clp_Simplex* model, double value)
        {
            gzo(*(long*)model, value);
        }

        /// <summary>
        /// Returns the pointer that fpy yields for the model; no copy is made.
        /// </summary>
        internal static unsafe double* Clp_objective(Clp_Simplex* model) => fpy(*(long*)model);

        /// <summary>
        /// The ray is released with free, so it must come from an allocation that free can release.
        /// </summary>
        internal static unsafe void Clp_freeRay(Clp_Simplex* model, double* ray)
        {
            free(ray);
        }

        internal static unsafe void Clp_copyinStatus(Clp_Simplex* model, byte* statusArray)
        {
            hbw(*(long*)model, statusArray);
        }

        /// <summary>
        /// This and Clp_initialSolveWithOptions call two overloads of ink. The second also passes
        /// the options handle, cast to ClpSolve.
        /// </summary>
        internal static unsafe int Clp_initialSolve(Clp_Simplex* model) => ink(*(long*)model);

        internal static unsafe int Clp_initialSolveWithOptions(Clp_Simplex* model, Clp_Solve* s) => ink(*(long*)model, (ClpSolve*)s);

        internal static unsafe int Clp_initialBarrierSolve(Clp_Simplex* model0) => ino(*(long*)model0);

        internal static unsafe int Clp_initialBarrierNoCrossSolve(Clp_Simplex* model0) => inn(*(long*)model0);

        internal static unsafe int Clp_initialDualSolve(Clp_Simplex* model) => inl(*(long*)model);

        internal static unsafe int Clp_initialPrimalSolve(Clp_Simplex* model) => inm(*(long*)model);

        /// <summary>
        /// Clp_dual and Clp_primal both pass 0 as the third argument, so C callers choose only
        /// ifValuesPass.
        /// </summary>
        internal static unsafe int Clp_dual(Clp_Simplex* model, int ifValuesPass) => ibq(*(long*)model, ifValuesPass, 0);

        internal static unsafe int Clp_primal(Clp_Simplex* model, int ifValuesPass) => ibr(*(long*)model, ifValuesPass, 0);

        internal static unsafe void Clp_scaling(Clp_Simplex* model, int mode)
        {
            hcr(*(long*)model, mode);
        }

        /// <summary>
        /// Returns the crash routine's status code.
        /// </summary>
        internal static unsafe int Clp_crash(Clp_Simplex* model, double gap, int pivot) => icv(*(long*)model, gap, pivot);

        internal static unsafe void Clp_setDualBound(Clp_Simplex* model, double value)
        {
            ibe(*(long*)model, value);
        }

        internal static unsafe void Clp_setInfeasibilityCost(Clp_Simplex* model, double value)
        {
            ibf(*(long*)model, value);
        }

        internal static unsafe void Clp_setPerturbation(Clp_Simplex* model, int value)
        {
            ibm(*(long*)model, value);
        }

        /// <summary>
        /// The save and restore wrappers return the callee's status code as it comes back.
        /// </summary>
        internal static unsafe int Clp_saveModel(Clp_Simplex* model, sbyte* fileName) => ici(*(long*)model, fileName);

        internal static unsafe int Clp_restoreModel(Clp_Simplex* model, sbyte* fileName) => icj(*(long*)model, fileName);

        /// <summary>
        /// Passes 0 as the second argument to ict; ict returns nothing, so nothing comes back to
        /// the caller.
        /// </summary>
        internal static unsafe void Clp_checkSolution(Clp_Simplex* model)
        {
            ict(*(long*)model, 0);
        }

        internal static unsafe int Clp_isPrimalObjectiveLimitReached(Clp_Simplex* model) => (int)((hbn(*(long*)model) != false) ? 1 : 0);

        internal static unsafe int Clp_isDualObjectiveLimitReached(Clp_Simplex* model) => (int)((hbo(*(long*)model) != false) ? 1 : 0);

        /// <summary>
        /// Makes the same gzo call as Clp_setOptimizationDirection.
        /// </summary>
        internal static unsafe void Clp_setObjSense(Clp_Simplex* model, double objsen)
        {
            gzo(*(long*)model, objsen);
        }

        internal static unsafe double* Clp_getObjCoefficients(Clp_Simplex* model) => fpz(*(long*)model);

        /// <summary>
        /// inp builds the ClpSolve state in the storage at self, and the same pointer is returned.
        /// Nothing is allocated here.
        /// </summary>
        internal static unsafe Clp_Solve* fte(Clp_Solve* self)
        {
            inp((ClpSolve*)self);
            return self;
        }

        /// <summary>
        /// A null handle does nothing. Otherwise inr cleans up and the 80-byte block is freed, so
        /// the handle must not be used afterwards.
        /// </summary>
        internal static unsafe void ClpSolve_delete(Clp_Solve* solve)
        {
            if (solve != null)
            {
                inr((ClpSolve*)solve);
                delete(solve, 80UL);
            }
        }

        /// <summary>
        /// Uses the same flag rule as the simplex teardown above, applied to the 80-byte options
        /// object.
        /// </summary>
        internal static unsafe void* ftf(Clp_Solve* self, uint flags)
        {
            inr((ClpSolve*)self);
            if ((flags & 1U) != 0)
            {
                delete(self, 80UL);
            }
            return (void*)self;
        }

        /// <summary>
        /// Runs the cleanup only; the storage is never freed here.
        /// </summary>
        internal static unsafe void ftg(Clp_Solve* self)
        {
            inr((ClpSolve*)self);
        }

        internal static unsafe void ClpSolve_setSpecialOption(Clp_Solve* s, int which, int value, int extraInfo)
        {
            ins((ClpSolve*)s, which, value, extraInfo);
        }

        internal static unsafe int ClpSolve_getSpecialOption(Clp_Solve* s, int which) => inu((ClpSolve*)s, which);

        /// <summary>
        /// method is cast straight to SolveType, so the int is passed through as an enum value
        /// without validation. setPresolveType treats amount the same way.
        /// </summary>
        internal static unsafe void ClpSolve_setSolveType(Clp_Solve* s, int method, int extraInfo)
        {
            inv((ClpSolve*)s, (ClpSolve.SolveType)method, extraInfo);
        }

        /// <summary>
        /// Casts the enum back to int, mirroring the setter.
        /// </summary>
        internal static unsafe int ClpSolve_getSolveType(Clp_Solve* s) => (int)inw((ClpSolve*)s);

        internal static unsafe void ClpSolve_setPresolveType(Clp_Solve* s, int amount, int extraInfo)
        {
            inx((ClpSolve*)s, (ClpSolve.PresolveType)amount, extraInfo);
        }

        internal static unsafe int ClpSolve_getPresolveType(Clp_Solve* s) => (int)iny((ClpSolve*)s);

        internal static unsafe int ClpSolve_getPresolvePasses(Clp_Solve* s) => ioa((ClpSolve*)s);

        internal static unsafe int ClpSolve_getExtraInfo(Clp_Solve* s, int which) => inz((ClpSolve*)s, which);

        /// <summary>
        /// Any nonzero val becomes true before it reaches iob.
        /// </summary>
        internal static unsafe void ClpSolve_setInfeasibleReturn(Clp_Solve* s, int val)
        {
            byte flag;
            flag = (byte)((val != 0) ? 1 : 0);
            iob((ClpSolve*)s, flag != 0);
        }

        /// <summary>
        /// Indexes elements of 32 bytes each: the base address is read from the first field of
        /// self, then _Pos * 32 is added. For example, _Pos 3 lands 96 bytes past the base. There
        /// is no bounds check.
        /// </summary>
        internal static unsafe std.dk* fth(std.dv* self, ulong _Pos) => (std.dk*)(*(long*)self + (long)_Pos * 32L);

        internal static unsafe void ftk(std.dv* self, std.dk* _Val) => ftl(self, _Val);

        internal static unsafe void ftn(std.dv* self) => fuf(self);

        /// <summary>
        /// Same indexing with 4-byte ints, where _Pos 3 lands 12 bytes past the base. ftr uses
        /// 8-byte doubles, where the same index lands 24 bytes in.
        /// </summary>
        internal static unsafe int* ftp(std.dy* self, ulong _Pos) => (int*)(*(long*)self + (long)_Pos * 4L);

        internal static unsafe double* ftr(std.dz* self, ulong _Pos) => (double*)(*(long*)self + (long)_Pos * 8L);

        /// <summary>
        /// These cleanup routines have nothing to release and do nothing.
        /// </summary>
        internal static unsafe void ftw(std.fa* self)
        {
        }

        internal static unsafe void ftx(std.fe* self)
        {
        }

        internal static unsafe void fty(std.fi* self)
        {
        }

        /// <summary>
        /// Returns the address of self as its first member. fub and the other reinterpret accessors
        /// below return the same address under another type.
        /// </summary>
        internal static unsafe std.dk** fua(std.fj* self) => (std.dk**)self;

        internal static unsafe std.fk* fub(std.fj* self) => (std.fk*)self;

        internal static unsafe void fud(std.dv* self, std.dk* first, std.dk* last)
        {
        }

        /// <summary>
        /// Largest element count for 32-byte elements. 576460752303423487 * 32 is 2^64 - 32, the
        /// largest multiple of 32 that fits in 64 bits, so any larger count would overflow the byte
        /// size. fvh returns the same limit.
        /// </summary>
        internal static unsafe ulong fui(std.dv* _) => 576460752303423487UL;

        internal static unsafe int** ful(std.fm* self) => (int**)self;

        internal static unsafe double** fun(std.fn* self) => (double**)self;

        internal static unsafe void fuo(std.fi._Bxty* self)
        {
        }

        internal static unsafe std.fr* fur(std.fr* self, std.fr* _Al) => (std.fr*)self;

        internal static unsafe std.fi* fus(std.fa* self) => (std.fi*)self;

        internal static unsafe std.fi* jvf(std.fa* self) => (std.fi*)self;

        internal static unsafe std.fr* fut(std.fa* self) => (std.fr*)self;

        internal static unsafe std.fr* jvg(std.fa* self) => (std.fr*)self;

        internal static unsafe void fuu(std.fa* self)
        {
        }

        /// <summary>
        /// Returns long.MaxValue as an unsigned limit, which is half the range of ulong.
        /// </summary>
        internal static unsafe ulong fuy(std.dk* _)
        {
            return 9223372036854775807UL;
        }

        /// <summary>
        /// Returns the pointer to the larger value, compared as unsigned; on a tie _Left wins. For
        /// example, values 5 and 9 give _Right.
        /// </summary>
        internal static unsafe ulong* fuz(ulong* _Left, ulong* _Right) => ((ulong)(*(long*)_Left) < (ulong)(*(long*)_Right)) ? _Right : _Left;

        internal static unsafe sbyte* fve(std.fr* self, ulong _Count)
        {
            void* block;
            if (_Count >= 4096UL)
            {
                block = fxn(_Count);
            }
            else if (_Count != 0)
            {
                block = @new(_Count);
            }
            else
            {
                block = null;
            }
            return (sbyte*)block;
        }

        internal static unsafe std.fk* fvg(std.fu* self) => (std.fk*)self;

        internal static unsafe ulong fvh(std.fk* _) => 576460752303423487UL;

        internal static unsafe std.dk** jvc(std.fj* self) => (std.dk**)self;

        internal static unsafe std.fw* fvj(std.fj* self) => (std.fw*)self;

        internal static unsafe std.fw* jvj(std.fj* self) => (std.fw*)self;

        internal static unsafe std.fk* jvd(std.fj* self) => (std.fk*)self;

        internal static unsafe void fvk(std.fj* self)
        {
        }

        internal static unsafe void fvm(std.dv* self, std.dk* _First, std.dk* _Last)
        {
            fwu(_First, _Last, (std.fk*)self);
        }

        internal static unsafe void fvn(std.dv* self, std.dk* _First, std.dk* _Last, std.dk* _Dest)
        {
            fww(_First, _Last, _Dest, (std.fk*)self);
        }

        /// <summary>
        /// Allocates room for _Count elements of 32 bytes each, using the same size rule as fve
        /// once the count is turned into bytes.
        /// </summary>
        internal static unsafe std.dk* fvo(std.fk* _, ulong _Count)
        {
            ulong bytes;
            bytes = _Count * 32UL;
            // Guards against overflow: a count above the limit makes count * 32 wrap around. For
            // example, 2^59 wraps to 0 and would fall into the null branch. Replacing it with
            // ulong.MaxValue routes it to fxn as the largest possible request.
            if (576460752303423487UL < _Count)
            {
                bytes = ulong.MaxValue;
            }
            void* block;
            if (bytes >= 4096UL)
            {
                block = fxn(bytes);
            }
            else if (bytes != 0)
            {
                block = @new(bytes);
            }
            else
            {
                block = null;
            }
            return (std.dk*)block;
        }

        internal static unsafe std.fy* fvq(std.fm* self) => (std.fy*)self;

        internal static unsafe std.fz* fvr(std.fn* self) => (std.fz*)self;

        internal static unsafe std.fi* fvs(std.fe* self) => (std.fi*)self;

        internal static unsafe std.fi* jvk(std.fe* self) => (std.fi*)self;

        internal static unsafe std.fr* fvt(std.fe* self) => (std.fr*)self;

        internal static unsafe std.fr* jvl(std.fe* self) => (std.fr*)self;

        /// <summary>
        /// The byte allocator reports no practical limit: it returns the full ulong range.
        /// </summary>
        internal static unsafe ulong fvu(std.fr* _) { return ulong.MaxValue; }

        internal static unsafe std.fw* fvv(std.fu* self) => (std.fw*)self;

        internal static unsafe std.fw* jvm(std.fu* self) => (std.fw*)self;

        internal static unsafe std.fk* jvh(std.fu* self) => (std.fk*)self;

        /// <summary>
        /// The extra tag argument has no effect; the work is the same fww call as in fvn.
        /// </summary>
        internal static unsafe void fvw(std.dv* self, std.dk* _First, std.dk* _Last, std.dk* _Dest, std.cb _)
        {
            fww(_First, _Last, _Dest, (std.fk*)self);
        }

        internal static unsafe std.fy* fvx(std.gg* self) => (std.fy*)self;

        internal static unsafe std.fz* fvy(std.gh* self) => (std.fz*)self;

        /// <summary>
        /// Returns the pointer to the smaller value, compared as unsigned; on a tie _Left is kept.
        /// For example, values 7 and 7 give _Left.
        /// </summary>
        internal static unsafe ulong* fvz(ulong* _Left, ulong* _Right) => ((ulong)(*(long*)_Right) >= (ulong)(*(long*)_Left)) ? _Left : _Right;

        /// <summary>
        /// Returns the logical negation of fxz. fxi further down returns fxz unchanged.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool fwa(std.dk* _Left, sbyte* _Right) => (byte)(!fxz(_Left, _Right) ? 1 : 0) != 0;

        internal static unsafe void fwb(sbyte* from, int size, sbyte* to) => fxj(from, size, to);

        /// <summary>
        /// Minimum of two ints; on a tie it returns x2, which has the same value.
        /// </summary>
        internal static int fwc(int x1, int x2) => (x1 >= x2) ? x2 : x1;

        /// <summary>
        /// Pass-through helpers like this one return their argument unchanged.
        /// </summary>
        internal static unsafe std.dk* fwd(std.dk* _Arg) => _Arg;

        internal static unsafe std.dk* fwe(std.dk* _Arg) => _Arg;

        internal static unsafe std.dk* fwf(std.dk* _Ptr) => _Ptr;

        /// <summary>
        /// Forwards the slot and the value to jva.
        /// </summary>
        internal static unsafe void fwg(std.fk* _, std.dk* _Ptr, std.dk* value) => jva(_Ptr, value);

        internal static unsafe sbyte* fwi(sbyte* _Ptr) => _Ptr;

        internal static unsafe std.fr* fwj(std.fr* _Arg) => _Arg;

        internal static unsafe sbyte** fwn(sbyte** _Val) => _Val;

        /// <summary>
        /// Does nothing for the given slot.
        /// </summary>
        internal static unsafe void fwo(std.fr* _, sbyte** _Ptr)
        {
        }

        /// <summary>
        /// Copies the 8-byte pointer held at value into the slot _Ptr.
        /// </summary>
        internal static unsafe void fwq(std.fr* _, sbyte** _Ptr, sbyte** value)
        {
            *(long*)_Ptr = *(long*)value;
        }

        internal static unsafe std.fi* fwr(std.fi* _Val) => _Val;

        /// <summary>
        /// Applies the same size rule as fve, without an allocator argument.
        /// </summary>
        internal static unsafe void* fws(ulong _Bytes)
        {
            if (_Bytes >= 4096UL)
            {
                return fxn(_Bytes);
            }
            if (_Bytes != 0)
            {
                return @new(_Bytes);
            }
            return null;
        }

        /// <summary>
        /// Applies the same overflow cap as fvo but only returns the byte count. For example, a
        /// count of 4 gives 128, and a count of 2^59 gives ulong.MaxValue.
        /// </summary>
        internal static ulong fwv(ulong _Count)
        {
            ulong bytes;
            bytes = _Count * 32UL;
            ulong capped;
            if (576460752303423487UL >= _Count)
            {
                capped = bytes;
            }
            else
            {
                capped = ulong.MaxValue;
            }
            bytes = capped;
            return bytes;
        }

        /// <summary>
        /// Counts 32-byte elements between two stored pointers: the byte difference shifted right
        /// by 5. For example, addresses 96 bytes apart give 3. Subtraction binds before the shift,
        /// and the arithmetic shift keeps a negative distance negative.
        /// </summary>
        internal static unsafe long fwx(std.dk** _First, std.dk** _Last) => (long)(*(long*)_Last - *(long*)_First >> 5);

        internal static unsafe std.dk* fxb(std.dv* self, std.dk* _First, std.dk* _Last, std.dk* _Dest) => fww(_First, _Last, _Dest, (std.fk*)self);

        internal static unsafe std.fk* fxc(std.fk* self) => self;

        internal static unsafe std.fr* fxg(std.fr* self) => self;

        internal static unsafe std.fi._Bxty* fxh(std.fi._Bxty* self) => self;

        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool fxi(std.dk* _Left, sbyte* _Right) => fxz(_Left, _Right);

        internal static unsafe std.fr* fxk(std.fr* _Arg) => _Arg;

        internal static unsafe sbyte** fxm(sbyte** _Arg) => _Arg;

        internal static unsafe std.dk* fxp(std.dk* _Ptr) => _Ptr;

        /// <summary>
        /// Performs the same element count as fwx; the iterator tag does not change the result.
        /// </summary>
        internal static unsafe long fxq(std.dk** _First, std.dk** _Last, std.random_access_iterator_tag _) => (long)(*(long*)_Last - *(long*)_First >> 5);

        /// <summary>
        /// The offset has no effect; the source pointer comes back as it was.
        /// </summary>
        internal static unsafe std.dk* fxr(std.dk* _Src, long _) => _Src;

        internal static unsafe std._Unused_parameter* fxu(std._Unused_parameter* self, std.cb* _) => (std._Unused_parameter*)self;

        /// <summary>
        /// Writes the raw pointer _UIt into the iterator slot _It.
        /// </summary>
        internal static unsafe void fxv(std.dk** _It, std.dk* _UIt)
        {
            *(long*)_It = (long)_UIt;
        }

        /// <summary>
        /// Tests two pointed-to ints for equality.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool fye(int* _Left, int* _Right) => (byte)((*_Left == *_Right) ? 1 : 0) != 0;

        internal static int fyf() => -1;

        /// <summary>
        /// Delegates to Math.Sqrt, so a negative input yields NaN.
        /// </summary>
        internal static double CoinSqrt(double x) => Math.Sqrt(x);

        /// <summary>
        /// Clones into a new 984-byte block built by fyx from source. If the allocation yields
        /// null, the result is null and nothing is built. constructed becomes true only after fyx
        /// returns, so if fyx throws, the finally block frees the block before the exception
        /// escapes. On success the caller owns the clone.
        /// </summary>
        internal static unsafe ClpCholeskyBase* fzd(ClpCholeskyBase* source)
        {
            ClpCholeskyBase* memory = (ClpCholeskyBase*)@new(984UL);
            var constructed = false;
            ClpCholeskyBase* result;
            try
            {
                if (memory != null)
                {
                    result = fyx(memory, source);
                }
                else
                {
                    result = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    delete(memory, 984UL);
                }
            }
            return result;
        }

        /// <summary>
        /// Swaps two ints through a temporary; gbm further down does the same.
        /// </summary>
        internal static unsafe void fzu(int* _Left, int* _Right)
        {
            var temp = *_Left;
            *_Left = *_Right;
            *_Right = temp;
        }

        /// <summary>
        /// gaa and gab forward int and double copy requests to gao and gaq with the same arguments.
        /// </summary>
        internal static unsafe void gaa(int* from, int size, int* to) => gao(from, size, to);

        internal static unsafe void gab(double* from, int size, double* to) => gaq(from, size, to);

        /// <summary>
        /// Absolute value: a negative input is negated. -0.0 passes the &gt;= test and is returned
        /// as -0.0. NaN fails the test and comes back as 0 - NaN, which is still NaN.
        /// </summary>
        internal static double gad(double value) => (value >= 0.0) ? value : (0 - value);

        /// <summary>
        /// Maximum of two ints; on a tie it returns x1.
        /// </summary>
        internal static int gaf(int x1, int x2) => (x1 <= x2) ? x2 : x1;

        /// <summary>
        /// Passes the range to gar together with a default-constructed comparison object.
        /// </summary>
        internal static unsafe void gag(int* _First, int* _Last)
        {
            std.cq _Pred = default;
            gar(_First, _Last, _Pred);
        }

        /// <summary>
        /// gai is the larger of two doubles and gaj the smaller. On a tie each returns x2.
        /// </summary>
        internal static double gai(double x1, double x2) => (x1 > x2) ? x1 : x2;

        internal static double gaj(double x1, double x2) => (x1 < x2) ? x1 : x2;

        internal static unsafe int* gak(int* _Arg) => _Arg;

        /// <summary>
        /// These range routines with empty bodies have no effect.
        /// </summary>
        internal static unsafe void gau(int** _First, int** _Last)
        {
        }

        internal static unsafe int* gav(int* _Ptr) => _Ptr;

        internal static std.cq gaw(std.cq _Val) => _Val;

        internal static unsafe void gba(int** first, int** last, std.cp tag)
        {
        }

        internal static unsafe void gbg(jo** _First, jo** _Last)
        {
        }

        internal static unsafe jo* gbh(jo* _Ptr) => _Ptr;

        internal static jn gbi(jn _Val) => _Val;

        /// <summary>
        /// Plain less-than on the two pointed-to ints.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool gbl(std.cq* self, int* _Left, int* _Right) => (byte)((*_Left < *_Right) ? 1 : 0) != 0;

        internal static unsafe void gbm(int* _Left, int* _Right)
        {
            var temp = *_Left;
            *_Left = *_Right;
            *_Right = temp;
        }

        internal static unsafe void gbs(jo** first, jo** last, std.cp tag)
        {
        }

        /// <summary>
        /// Orders objects by their first 4-byte int field. gez further down orders js objects the
        /// same way.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool gbx(jn* self, jo* t1, jo* t2) => (byte)((*(int*)t1 < *(int*)t2) ? 1 : 0) != 0;

        /// <summary>
        /// Median-of-three in place: afterwards *_First &lt;= *_Mid &lt;= *_Last. The comparisons
        /// use &lt; directly on the ints, and _Pred is not consulted. For example, 3,1,2 becomes
        /// 1,2,3.
        /// </summary>
        internal static unsafe void gby(int* _First, int* _Mid, int* _Last, std.cq _Pred)
        {
            int firstValue, lastValue, lastRead;
            int midValue = *_Mid;
            firstValue = *_First;
            // Step one puts the smaller of first and mid into first.
            if ((byte)((midValue < firstValue) ? 1 : 0) != 0)
            {
                var temp = midValue;
                *_Mid = firstValue;
                *_First = temp;
            }
            lastRead = *_Last;
            // If last is below mid, the two are swapped. The new mid is then checked against
            // first, since the value moved down may also be below first. For example, 2,5,1
            // becomes 2,1,5 and then 1,2,5.
            if ((byte)((lastRead < *_Mid) ? 1 : 0) != 0)
            {
                lastValue = lastRead;
                *_Last = *_Mid;
                *_Mid = lastValue;
                firstValue = *_First;
                if ((byte)((lastValue < firstValue) ? 1 : 0) != 0)
                {
                    *_Mid = firstValue;
                    *_First = lastValue;
                }
            }
        }

        internal static unsafe int** gbz(int** _Arg) => _Arg;

        internal static unsafe std._Really_trivial_ptr_iterator_tag* gcc(std._Really_trivial_ptr_iterator_tag* self, int** first, int** last) => self;

        internal static unsafe jo* gch(jo* _Arg) => _Arg;

        internal static unsafe jo** gco(jo** _Arg) => _Arg;

        internal static unsafe std._Trivially_copyable_ptr_iterator_tag* gcr(std._Trivially_copyable_ptr_iterator_tag* self, jo** first, jo** last) => self;

        /// <summary>
        /// Rounds numberRows up to whole 16-row blocks, then returns (blocks*(blocks+1)/2 + blocks)
        /// * 256. For example, 20 rows give 2 blocks, then (3 + 2) * 256 = 1280.
        /// </summary>
        internal static unsafe int gde(ClpCholeskyDense* self, int numberRows)
        {
            int blocks = numberRows + 15 >> 4;
            return (blocks + 1) * blocks / 2 + blocks << 8;
        }

        /// <summary>
        /// Always returns 0.
        /// </summary>
        internal static unsafe int gdg(ClpCholeskyDense* self) => 0;

        internal static unsafe void gdp(ClpConstraint* self)
        {
        }

        /// <summary>
        /// Uses the same clone-and-free-on-throw pattern with a 64-byte block built by gdx. The
        /// clone is returned as a base ClpConstraint pointer.
        /// </summary>
        internal static unsafe ClpConstraint* geb(ClpConstraintLinear* source)
        {
            ClpConstraintLinear* memory = (ClpConstraintLinear*)@new(64UL);
            ClpConstraintLinear* result;
            var constructed = false;
            try
            {
                if (memory != null)
                {
                    result = gdx(memory, source);
                }
                else
                {
                    result = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    delete(memory, 64UL);
                }
            }
            return (ClpConstraint*)result;
        }

        /// <summary>
        /// Always returns 0, whatever which holds.
        /// </summary>
        internal static unsafe int geg(ClpConstraintLinear* self, sbyte* which) => 0;

        internal static unsafe void gep(js** _First, js** _Last)
        {
        }

        internal static unsafe js* geq(js* _Ptr) => _Ptr;

        internal static jr ger(jr _Val) => _Val;

        internal static unsafe void geu(js** first, js** last, std.cp tag)
        {
        }

        /// <summary>
        /// Compares js objects by their first int field, like gbx.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool gez(jr* self, js* t1, js* t2) => (byte)((*(int*)t1 < *(int*)t2) ? 1 : 0) != 0;

        internal static unsafe js* gfd(js* _Arg) => _Arg;

        internal static unsafe js** gfj(js** _Arg) => _Arg;

        internal static unsafe std._Trivially_copyable_ptr_iterator_tag* gfm(std._Trivially_copyable_ptr_iterator_tag* self, js** first, js** last) => self;

        /// <summary>
        /// Uses the same clone pattern with an 80-byte block built by gfp, returned as a
        /// ClpConstraint pointer.
        /// </summary>
        internal static unsafe ClpConstraint* gft(ClpConstraintQuadratic* source)
        {
            ClpConstraintQuadratic* memory = (ClpConstraintQuadratic*)@new(80UL);
            ClpConstraintQuadratic* result;
            var constructed = false;
            try
            {
                if (memory != null)
                {
                    result = gfp(memory, source);
                }
                else
                {
                    result = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    delete(memory, 80UL);
                }
            }
            return (ClpConstraint*)result;
        }
    }
}
