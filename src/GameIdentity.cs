namespace PCOptimizer;

/// <summary>
/// The identity of a game executable as part of a GPU setting's compared state: its full path,
/// size and last write time, so an unchanged file always gives the same string and a replaced or
/// updated one a different string.
/// </summary>
internal static class GameIdentity
{
    internal static string Capture(string game)
    {
        if (!Path.IsPathFullyQualified(game) || !game.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("A fully qualified game .exe path is required.");
        var file = new FileInfo(game);
        if (!file.Exists) throw new FileNotFoundException("Game executable not found.", DataPaths.Mask(game));
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Game executable is a link.");
        return "GAME|" + file.FullName.ToUpperInvariant() + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks;
    }
}
