/*
 * The file list of a printing window (drawings to print, PDFs to merge): rows for a DataGrid, kept
 * free of duplicates and of files with another extension by FileListOps. Every change renumbers
 * the rows and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Printing.Logic;

namespace DraneVik.Plugin.Features.Printing.UI;

/// <summary>One row of the list.</summary>
public sealed class ListedFile
{
    public ListedFile(int index, string path) { Index = index; Path = path; }

    public int Index { get; }
    public string Path { get; }
    public string FileName => System.IO.Path.GetFileName(Path);
    public string Folder => LongPath.GetParent(Path) ?? "";
}

public sealed class FileListModel
{
    private readonly string _extension;
    private readonly string _filter;

    public FileListModel(string extension, string filter)
    {
        _extension = extension;
        _filter = filter;
    }

    public ObservableCollection<ListedFile> Items { get; } = new();
    public IReadOnlyList<string> Paths => Items.Select(i => i.Path).ToList();
    public event EventHandler? Changed;

    /// <summary>Asks for files; returns how many were added.</summary>
    public int BrowseFiles(Window owner, string title, string? initialFolder)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = _filter, Multiselect = true };
        if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder)) dlg.InitialDirectory = initialFolder;
        return dlg.ShowDialog(owner) == true ? AddFiles(dlg.FileNames) : 0;
    }

    public int AddFolder(string folder, bool recursive) => AddFiles(FileListOps.FromFolder(folder, _extension, recursive));

    public int AddFiles(IEnumerable<string> paths)
    {
        var (files, added) = FileListOps.AddUnique(Paths, paths, _extension);
        if (added > 0) Set(files);
        return added;
    }

    /// <summary>Files dropped on the list: folders give their files (subfolders too when asked).</summary>
    public int AddDropped(IEnumerable<string> dropped, bool recursive) =>
        AddFiles(dropped.SelectMany(p => Directory.Exists(p) ? FileListOps.FromFolder(p, _extension, recursive) : new List<string> { p }));

    /// <summary>Moves the rows selected in the grid one place up (-1) or down (1), keeping them selected.</summary>
    public void Move(DataGrid grid, int delta)
    {
        var list = Paths.ToList();
        var moved = FileListOps.Move(list, grid.SelectedItems.Cast<ListedFile>().Select(i => Items.IndexOf(i)), delta);
        Set(list);
        grid.SelectedItems.Clear();
        foreach (var i in moved) grid.SelectedItems.Add(Items[i]);
    }

    public void SortNatural() => Set(FileListOps.SortNatural(Paths));

    public void Remove(DataGrid grid)
    {
        var gone = new HashSet<ListedFile>(grid.SelectedItems.Cast<ListedFile>());
        if (gone.Count > 0) Set(Items.Where(i => !gone.Contains(i)).Select(i => i.Path).ToList());
    }

    public void Clear() => Set(new List<string>());

    private void Set(IReadOnlyList<string> paths)
    {
        Items.Clear();
        for (int i = 0; i < paths.Count; i++) Items.Add(new ListedFile(i + 1, paths[i]));
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
