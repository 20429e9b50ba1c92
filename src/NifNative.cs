/*
 * Declares the P/Invoke entry points of the native niflycpp library and the error handling it
 * needs. Each extern maps a managed name to a fixed native entry point, and NIF files, shapes,
 * transforms and vectors pass back and forth as raw IntPtr handles. Init gives the library its
 * callbacks. The error callbacks do not throw; they only store a message in the shared lastError
 * field. Callers must call Init once before using the library, then call Check after native calls
 * to raise any stored message as an InvalidDataException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

internal static class NifNative
{
    /// <summary>
    /// Holds the latest message from any native error callback until Check takes it. A second error
    /// before Check overwrites the first, so only the latest one survives.
    /// </summary>
    private static string lastError;
    /// <summary>
    /// The delegates sit in static readonly fields so they stay reachable while the native side
    /// keeps the function pointers it was given. A delegate passed inline could be garbage
    /// collected. This one returns its input unchanged.
    /// </summary>
    private static readonly StringCallback strings = s => s;
    private static readonly ErrorCallback errors = s => lastError = s;
    /// <summary>
    /// Joins an argument error into one string: the message, a space, then the parameter, so "out
    /// of range" and "index" become "out of range index".
    /// </summary>
    private static readonly ArgumentCallback arguments = (s, p) => lastError = s + " " + p;
    private delegate void ArgumentCallback(string value, string parameter);
    private delegate void ErrorCallback(string value);
    private delegate string StringCallback(string value);
    /// <summary>
    /// These calls return bare handles with no wrapper tracking ownership. Where a release exists,
    /// it goes through the matching delete_ function.
    /// </summary>
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NifFile_GetParentNode")] internal static extern IntPtr NifFile_GetParentNode(IntPtr nif, IntPtr child);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_MatTransform_ComposeTransforms")] internal static extern IntPtr MatTransform_ComposeTransforms(IntPtr outer, IntPtr inner);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_MatTransform_translation_get")] internal static extern IntPtr MatTransform_translation_get(IntPtr transform);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NiObjectNET_name_get")] internal static extern IntPtr NiObjectNET_name_get(IntPtr shape);
    /// <summary>
    /// In SWIG bindings, returned strings are built through the string callback registered in Init.
    /// Calls that return string, such as this one and GetTexturePathByIndex, therefore depend on
    /// Init having run.
    /// </summary>
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NiStringRef_get__SWIG_0")] internal static extern string NiStringRef_get__SWIG_0(IntPtr value);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NifFile_GetShader")] internal static extern IntPtr NifFile_GetShader(IntPtr nif, IntPtr shape);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NiShader_GetAlpha")] internal static extern float NiShader_GetAlpha(IntPtr shader);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NiAVObject_flags_get")] internal static extern uint NiAVObject_flags_get(IntPtr shape);
    /// <summary>
    /// Each getter reads one component of a native Vector2 or Vector3 handle, so reading a full
    /// point takes two or three calls.
    /// </summary>
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_Vector2_u_get")] internal static extern float Vector2_u_get(IntPtr jarg1); [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_Vector2_v_get")]internal static extern float Vector2_v_get(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_Vector3_x_get")]internal static extern float Vector3_x_get(IntPtr jarg1); [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_Vector3_y_get")]internal static extern float Vector3_y_get(IntPtr jarg1); [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_Vector3_z_get")]internal static extern float Vector3_z_get(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_delete_Vector3")] internal static extern void delete_Vector3(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_MatTransform_ApplyTransform")] internal static extern IntPtr MatTransform_ApplyTransform(IntPtr jarg1, IntPtr jarg2);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_MatTransform_InverseTransform")] internal static extern IntPtr MatTransform_InverseTransform(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_new_MatTransform")] internal static extern IntPtr new_MatTransform();
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_delete_MatTransform")] internal static extern void delete_MatTransform(IntPtr jarg1);
    /// <summary>
    /// Triangle corners come back as ushort vertex indices, which limits them to the range 0
    /// through 65535.
    /// </summary>
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_Triangle_p1_get")]internal static extern ushort Triangle_p1_get(IntPtr jarg1); [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_Triangle_p2_get")]internal static extern ushort Triangle_p2_get(IntPtr jarg1); [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_Triangle_p3_get")]internal static extern ushort Triangle_p3_get(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NiAVObject_GetTransformToParent")] internal static extern IntPtr NiAVObject_GetTransformToParent(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NiShape_IsSkinned")] internal static extern bool NiShape_IsSkinned(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NiShape_GetTriangles")] internal static extern bool NiShape_GetTriangles(IntPtr jarg1, IntPtr jarg2);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_new_NifFile__SWIG_0")] internal static extern IntPtr new_NifFile__SWIG_0();
    /// <summary>
    /// Load returns an int status as well as any message sent to the error callbacks, so callers
    /// have both the return code and Check to look at.
    /// </summary>
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NifFile_Load__SWIG_3")] internal static extern int NifFile_Load__SWIG_3(IntPtr jarg1, string jarg2);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_delete_NifFile_SortState")] internal static extern void delete_NifFile_SortState(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NifFile_GetTexturePathByIndex__SWIG_0")] internal static extern string NifFile_GetTexturePathByIndex__SWIG_0(IntPtr jarg1, IntPtr jarg2, uint jarg3);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NifFile_GetShapes")] internal static extern IntPtr NifFile_GetShapes(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NifFile_GetShapeTransformGlobalToSkin")] internal static extern bool NifFile_GetShapeTransformGlobalToSkin(IntPtr jarg1, IntPtr jarg2, IntPtr jarg3);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NifFile_GetShapeSegments")] internal static extern bool NifFile_GetShapeSegments(IntPtr jarg1, IntPtr jarg2, IntPtr jarg3);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NifFile_GetVertsForShape__SWIG_0")] internal static extern IntPtr NifFile_GetVertsForShape__SWIG_0(IntPtr jarg1, IntPtr jarg2);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_NifFile_GetUvsForShape__SWIG_0")] internal static extern IntPtr NifFile_GetUvsForShape__SWIG_0(IntPtr jarg1, IntPtr jarg2);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_delete_NifFile")] internal static extern void delete_NifFile(IntPtr jarg1);
    /// <summary>
    /// For each vector type, size returns uint but getitem takes an int index, so the count has to
    /// be narrowed when looping over items.
    /// </summary>
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_vectorNiShape_size")] internal static extern uint vectorNiShape_size(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_vectorNiShape_getitem")] internal static extern IntPtr vectorNiShape_getitem(IntPtr jarg1, int jarg2);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_delete_vectorNiShape")] internal static extern void delete_vectorNiShape(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_vectorTriangle_size")] internal static extern uint vectorTriangle_size(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_new_vectorTriangle__SWIG_0")] internal static extern IntPtr new_vectorTriangle__SWIG_0();
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_vectorTriangle_getitem")] internal static extern IntPtr vectorTriangle_getitem(IntPtr jarg1, int jarg2);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_delete_vectorTriangle")] internal static extern void delete_vectorTriangle(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_vectorVector2_size")] internal static extern uint vectorVector2_size(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_vectorVector2_getitem")] internal static extern IntPtr vectorVector2_getitem(IntPtr jarg1, int jarg2);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_delete_vectorVector2")] internal static extern void delete_vectorVector2(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_vectorVector3_size")] internal static extern uint vectorVector3_size(IntPtr jarg1);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_vectorVector3_getitem")] internal static extern IntPtr vectorVector3_getitem(IntPtr jarg1, int jarg2);
    [DllImport("niflycpp.dll", EntryPoint = "CSharp_nifly_delete_vectorVector3")] internal static extern void delete_vectorVector3(IntPtr jarg1);
    [DllImport("niflycpp.dll")] private static extern void SWIGRegisterStringCallback_niflycpp(StringCallback callback);
    /// <summary>
    /// The native side takes eleven exception callbacks, and Init passes the same handler for all
    /// of them.
    /// </summary>
    [DllImport("niflycpp.dll")] private static extern void SWIGRegisterExceptionCallbacks_niflycpp(ErrorCallback a, ErrorCallback b, ErrorCallback c, ErrorCallback d, ErrorCallback e, ErrorCallback f, ErrorCallback g, ErrorCallback h, ErrorCallback i, ErrorCallback j, ErrorCallback k);
    [DllImport("niflycpp.dll")] private static extern void SWIGRegisterExceptionArgumentCallbacks_niflycpp(ArgumentCallback a, ArgumentCallback b, ArgumentCallback c);

    /// <summary>
    /// Must run before any other call here; until it does, native errors have no managed handler to
    /// store them.
    /// </summary>
    public static void Init()
    {
        SWIGRegisterStringCallback_niflycpp(strings);
        // Every exception kind goes to the same handler, so once Check throws, only the message
        // text tells them apart.
        SWIGRegisterExceptionCallbacks_niflycpp(errors, errors, errors, errors, errors, errors, errors, errors, errors, errors, errors);
        // The three argument-error kinds likewise share one handler.
        SWIGRegisterExceptionArgumentCallbacks_niflycpp(arguments, arguments, arguments);
    }
    /// <summary>
    /// Reads and clears lastError before throwing, so each message is thrown only once. If nothing
    /// was stored, it returns and does nothing.
    /// </summary>
    public static void Check(){ if(lastError!=null){string s=lastError;lastError=null;throw new InvalidDataException(s);}}
}
