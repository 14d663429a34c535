using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
	/// <summary>
	/// The shell's automation object, Windows' "Shell.Application": `new Shell()` creates the
	/// ShellClass coclass and casts it to this IShellDispatch interface. Called through IDispatch,
	/// so only the members used need declaring, under the shell's dispatch ids.
	/// </summary>
	[ComImport]
	[Guid("D8F015C0-C278-11CE-A49E-444553540000")]
	[CoClass(typeof(ShellClass))]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Shell
	{
		/// <summary>
		/// vDir is a folder path (or special folder number) passed as a VARIANT.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1610743810)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Folder NameSpace([In][MarshalAs(UnmanagedType.Struct)] object vDir);
	}

	[ComImport]
	[Guid("13709620-C279-11CE-A49E-444553540000")]
	[ClassInterface(ClassInterfaceType.None)]
	public class ShellClass
	{
	}

	/// <summary>
	/// Declared locally as a COM import, so the GUID must match the shell's Folder interface
	/// exactly or the cast fails at runtime.
	/// </summary>
	[TypeIdentifier]
	[Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[DefaultMember("Title")]
	public interface Folder
	{
		[DispId(0)]
		string Title
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(0)]
			get;
		}

		/// <summary>
		/// DispIds must match the shell's dispatch ids; a wrong id calls another member.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1610743813)]
		[return: MarshalAs(UnmanagedType.Interface)]
		FolderItem ParseName([In][MarshalAs(UnmanagedType.BStr)] string bName);

		/// <summary>
		/// vItem is a FolderItem passed as a VARIANT; iColumn selects which detail column's text is
		/// returned as a string.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1610743817)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetDetailsOf([In][MarshalAs(UnmanagedType.Struct)] object vItem, [In] int iColumn);
	}

    /// <summary>
    /// The GUID must match the shell's FolderItem interface for the returned object to cast.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Name")]
    [TypeIdentifier]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    public interface FolderItem
    {
        [DispId(0)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(0)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(0)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }
    }
    }
