/*
 * Runs a pending update.sql from a directory at most once per file. The file is renamed to a
 * .processing name, read, validated by SqlUpdatePolicy and passed to the caller's execute
 * delegate, then deleted. An exclusively opened lock file makes a second instance fail instead of
 * running the same script. After a failure the file goes back to its original name so it can be
 * checked and run again; a script that ran but could not be deleted is kept as update.sql.done.
 */
using System.Text;

namespace Plati;

internal static class StartupUpdate
{
    internal const string FileName = "update.sql";
    /// <summary>
    /// Returns false when there is nothing to apply and true after the passes finish.
    /// </summary>
    internal static async Task<bool> Apply(string directory,
        Func<string, Task> execute)
    {
        string original = Path.Combine(directory, FileName);
        string pending = original + ".processing";
        if (!File.Exists(original) && !File.Exists(pending)) return false;
        FileStream gate;
        // FileShare.None makes a concurrent instance get an IOException here, which is rethrown
        // with a clearer message.
        try { gate = new FileStream(Path.Combine(directory, ".update.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException(
            "Actualizarea bazei este deja in curs intr-o alta instanta PLATI.",
            exception); }
        try {
        // The first pass finishes a .processing file left by an interrupted run, and the second
        // then picks up a newer update.sql if one exists.
        for (int pass = 0; pass < 2; pass++) {
        if (!File.Exists(pending)) {
            if (!File.Exists(original)) break;
            File.Move(original, pending); }
        bool committed = false;
        try {
            using var input = new FileStream(pending, FileMode.Open,
                FileAccess.Read, FileShare.None);
            // Files larger than 2,000,000 bytes are refused before any reading.
            if (input.Length > 2_000_000)
                throw new InvalidDataException(
                    "update.sql depaseste 2 MB.");
            // The strict UTF-8 decoder throws on invalid bytes, and a byte order mark, if present,
            // selects the encoding.
            using var reader = new StreamReader(input,
                new UTF8Encoding(false, true), true);
            string sql = await reader.ReadToEndAsync();
            SqlUpdatePolicy.Validate(sql);
            await execute(sql);
            // Marks that the SQL ran, so the error message can tell a failed delete apart from a
            // failed update.
            committed = true;
            // The reader is closed before the delete because the file was opened with
            // FileShare.None.
            reader.Dispose();
            File.Delete(pending);
        } catch (Exception exception) {
            // A script that ran is set aside as update.sql.done, so no later start runs it again.
            // Otherwise the name is restored only when no new update.sql has appeared, because
            // File.Move throws if the target exists.
            if (committed && File.Exists(pending))
                File.Move(pending, original + ".done");
            else if (!File.Exists(original) && File.Exists(pending))
                File.Move(pending, original);
            throw new Exception((committed ? "Actualizarea SQL a reusit, " +
                "dar fisierul nu a putut fi eliminat. " : "Actualizarea SQL " +
                "nu s-a finalizat. ") + "Fisierul a fost pastrat pentru " +
                "verificare / reluare. " + exception.Message, exception); }
        }
        return true;
        } finally {
            // Releases the lock and removes the lock file, ignoring an IOException during removal.
            gate.Dispose();
            try { File.Delete(Path.Combine(directory, ".update.lock")); }
            catch (IOException) { }
        }
    }
}
