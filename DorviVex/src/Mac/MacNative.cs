/*
 * Small CoreFoundation helpers shared by the classes that call macOS frameworks directly
 * (MacAudioCapture, MacAvPlayer). CfString makes a CFString that the caller releases with
 * CFRelease, Read turns a CFString back into a .NET string, FourCC packs the four-character codes
 * that Core Audio uses as property selectors, and Constant reads an exported framework constant
 * such as AVMediaTypeAudio. Only FourCC works off macOS; the others need CoreFoundation.
 */
using System;
using System.Runtime.InteropServices;

namespace DorviVex.Mac;

/// <summary>Aides CoreFoundation (CFString, codes à quatre caractères, constantes des frameworks) pour les appels natifs macOS.</summary>
internal static class MacNative
{
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>Mirrors CFRange: two CFIndex values, which are pointer-sized.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CFRange { public IntPtr Location, Length; }

    [DllImport(CoreFoundation, CharSet = CharSet.Unicode)]
    private static extern IntPtr CFStringCreateWithCharacters(IntPtr allocator, string chars, IntPtr count);
    [DllImport(CoreFoundation)]
    private static extern IntPtr CFStringGetLength(IntPtr str);
    [DllImport(CoreFoundation)]
    private static extern void CFStringGetCharacters(IntPtr str, CFRange range, [Out] char[] buffer);

    /// <summary>Libère un objet CoreFoundation (CFString créée par <see cref="CfString"/>, ou rendue par une API « Copy »).</summary>
    [DllImport(CoreFoundation)]
    public static extern void CFRelease(IntPtr obj);

    /// <summary>Code à quatre caractères Core Audio : "dev#" → 0x64657623 (premier caractère dans l'octet de poids fort).</summary>
    public static uint FourCC(string code)
        => (uint)code[0] << 24 | (uint)code[1] << 16 | (uint)code[2] << 8 | code[3];

    /// <summary>CFString UTF-16 du texte ; à libérer par <see cref="CFRelease"/>.</summary>
    public static IntPtr CfString(string text)
        => CFStringCreateWithCharacters(IntPtr.Zero, text, text.Length);

    /// <summary>Texte d'une CFString (null pour un pointeur nul) ; <paramref name="release"/> la libère après lecture.</summary>
    public static string? Read(IntPtr str, bool release)
    {
        if (str == IntPtr.Zero) return null;
        try
        {
            // The characters are copied out as UTF-16 code units, the CFString's own encoding
            // unit, so no conversion is needed.
            int length = (int)CFStringGetLength(str);
            var chars = new char[length];
            if (length > 0) CFStringGetCharacters(str, new CFRange { Location = IntPtr.Zero, Length = length }, chars);
            return new string(chars);
        }
        finally { if (release) CFRelease(str); }
    }

    /// <summary>Valeur d'une constante exportée par un framework (un NSString * comme AVMediaTypeAudio), ou IntPtr.Zero si le framework ou le symbole manque.</summary>
    public static IntPtr Constant(string framework, string symbol)
    {
        // The framework stays loaded for the life of the process, as the constant lives in it.
        if (!NativeLibrary.TryLoad(framework, out var lib) || !NativeLibrary.TryGetExport(lib, symbol, out var address))
            return IntPtr.Zero;
        // The export is the address of the variable; the constant is the object pointer stored there.
        return Marshal.ReadIntPtr(address);
    }
}
