namespace DALSARIO.Explorer.Core.Cloning;

/// <summary>Parameter der Datenträgerkopie.</summary>
/// <param name="BlockSize">Blockgröße; wird auf ein Vielfaches des Sektors gerundet.</param>
/// <param name="Retries">Weitere Leseversuche für einen Block mit Lesefehler.</param>
/// <param name="Hash">Prüfsummen (MD5/SHA-1/SHA-256) der kopierten Daten berechnen.</param>
public sealed record CopyOptions(int BlockSize = 4 * 1024 * 1024, int Retries = 2, bool Hash = false);
