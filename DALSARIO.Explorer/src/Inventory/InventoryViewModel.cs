/*
 * Immutable records describe inventory details as titled sections of name and value rows, each row
 * optionally carrying a tone, bold emphasis and a copy flag.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;

namespace DALSARIO.Explorer.Inventory;

internal sealed record DetailRow(
    string Name,
    string Value,
    DetailTone Tone = DetailTone.Normal,
    bool Strong = false,
    bool Copy = false);

internal sealed record DetailSection(string Title, IReadOnlyList<DetailRow> Rows);

/// <summary>Wie eine Zeile hervorgehoben wird: neutral, gut, Warnung oder schlecht.</summary>
internal enum DetailTone { Normal, Good, Warning, Bad }
