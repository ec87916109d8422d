/*
 * Orders file entries by a chosen column and direction. Names use a natural order in which runs of
 * digits compare by numeric value. Directories go before files except when sorting by size, and
 * equal keys fall back to the name.
 */
using System.Diagnostics;

namespace DALSARIO.Explorer.Core.FileSystem;

public sealed class FileEntryComparer(FileEntryColumn column, bool descending,
                                      Func<FileEntry, string>? typeName = null): IComparer<FileEntry>
{
    private readonly FileEntryColumn             _column     = column;
    private readonly bool                        _descending = descending;
    private readonly Func<FileEntry, string>?    _typeName   = typeName;

    public int Compare(FileEntry? x, FileEntry? y)
    {
        if(ReferenceEquals(x, y))
            return 0;

        if(x is null)
            return -1;

        if(y is null)
            return 1;

        // Size sorting skips the directory-first rule and handles missing sizes itself.
        if(_column is FileEntryColumn.Size)
            return CompareSize(x, y);

        if(x.IsDirectory != y.IsDirectory)
            return x.IsDirectory ? -1 : 1;

        int result = _column switch
        {
            FileEntryColumn.Name       => NaturalCompare(x.Name, y.Name),
            FileEntryColumn.ModifiedAt => x.ModifiedAt.CompareTo(y.ModifiedAt),
            FileEntryColumn.Type       => string.Compare(TypeOf(x), TypeOf(y),
                                              StringComparison.CurrentCultureIgnoreCase),
            FileEntryColumn.Unknown or FileEntryColumn.Size => 0,
            var other                  => throw new UnreachableException($"Unbekannte Spalte {other}."),
        };

        // Ties fall back to ascending name order, and this return is not flipped by descending.
        if(result == 0 && _column is not FileEntryColumn.Name)
            return NaturalCompare(x.Name, y.Name);

        return _descending ? -result : result;
    }

    /// <summary>
    /// Entries without a size go after all sized ones in either direction. Only the size difference
    /// itself is reversed when descending, while equal or both-missing sizes order by name
    /// ascending.
    /// </summary>
    private int CompareSize(FileEntry x, FileEntry y)
    {
        switch(x.Size, y.Size)
        {
            case (long size1, long size2):
                int result = size1.CompareTo(size2);
                return result switch
                {
                    0               => NaturalCompare(x.Name, y.Name),
                    _ when !_descending => result,
                    _                   => -result,
                };
            case (null, null):
                return NaturalCompare(x.Name, y.Name);
            case (null, _):
                return x.Size is null ? 1 : -1;
            default:
                return x.Size is null ? 1 : -1;
        }
    }

    /// <summary>
    /// Uses the supplied type-name function when it returns text, otherwise the lowercased
    /// extension.
    /// </summary>
    private string TypeOf(FileEntry entry) => _typeName?.Invoke(entry) ?? entry.Extension;

    /// <summary>
    /// Walks both strings together. Leading zeros are stripped from each digit run, then the
    /// shorter run is smaller, and then ordinal order decides. So "file9" comes before "file10" and
    /// "a007" equals "a7". Other characters compare one at a time, culture-aware and ignoring case.
    /// When the loop ends, the string with fewer characters left sorts first.
    /// </summary>
    public static int NaturalCompare(string a, string b)
    {
        int i = 0;
        int j = 0;

        while(i < a.Length && j < b.Length)
            if(Char.IsDigit(a[i]) && Char.IsDigit(b[j]))
            {
                int start1 = i, start2 = j;
                while(i < a.Length && Char.IsDigit(a[i]))
                    i++;

                while(j < b.Length && Char.IsDigit(b[j]))
                    j++;

                string extractedA = a[start1..i].TrimStart('0');
                string extractedB = b[start2..j].TrimStart('0');

                int digitDiff = extractedA.Length.CompareTo(extractedB.Length);
                if(digitDiff != 0)
                    return digitDiff;

                int value = string.CompareOrdinal(extractedA, extractedB);
                if(value != 0)
                    return value;
            }
            else
            {
                int value = string.Compare(a[i].ToString(), b[j].ToString(),
                    StringComparison.CurrentCultureIgnoreCase);
                if(value != 0)
                    return value;

                i++;
                j++;
            }

        return (a.Length-i).CompareTo(b.Length-j);
    }

    public static FileEntryComparer ByName { get; } = new(FileEntryColumn.Name, false);
}
