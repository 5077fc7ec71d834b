/*
 * Declares source-generated COM interfaces for the shell open and save dialogs on top of
 * IFileDialog. The open dialog adds reading of results and of the current selection; the save
 * dialog adds a preset item and property calls that take raw pointers.
 */
namespace Wellavik.UI.Hosts.Windows.Dialoge;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

[GeneratedComInterface, Guid("d57c7288-d4ad-4768-be02-9d969532d960")]
internal partial interface IFileOpenDialog : IFileDialog
{
    IShellItemArray GetResults();
    IShellItemArray GetSelectedItems();
}

[GeneratedComInterface, Guid("84bccd23-5fde-4cdb-aea4-af64b83d78ab")]
internal partial interface IFileSaveDialog : IFileDialog
{
    void SetSaveAsItem(IShellItem element);
    void SetProperties(nint speicher);
    void SetCollectedProperties(nint liste, int anhaengen);
    nint GetProperties();
    void ApplyProperties(IShellItem element, nint speicher, nint fenster, nint fortschritt);
}
