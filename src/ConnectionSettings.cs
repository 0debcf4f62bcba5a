/*
 * Reads connection choices from an INI-style file, using only keys that start with "DB." inside a
 * [Connections] section. Each value holds five '|'-separated fields: description, host, port or
 * service name, alias and ODBC name. Any malformed DB. line stops the whole load with an
 * InvalidDataException that gives its line number. Other keys and sections are skipped.
 */
using System.Text.RegularExpressions;

namespace Plati;

record ConnectionOption(
   string Key, string Description, string Host, string Port, string Alias, string Odbc)
{
   /// <summary>
   /// For example, host "srv", port "3050" and alias "plati" give "srv/3050:plati".
   /// </summary>
   public string Database => $"{Host}/{Port}:{Alias}";
   public override string ToString() => Description;
}

static class ConnectionSettings
{
   /// <summary>
   /// Holds the number of the line being read, for the message that Invalid builds.
   /// </summary>
   static int lineNumber;
   public static List<ConnectionOption> Load(string path)
   {
      if (!File.Exists(path)) throw new InvalidDataException("Fisierul de configurare lipseste: " + path);
      List<ConnectionOption> options = [];
      HashSet<string> keys = new(StringComparer.OrdinalIgnoreCase);
      var inConnections = false;
      lineNumber = 0;
      foreach (var raw in File.ReadLines(path))
      {
         lineNumber++;
         var line = raw.Trim();
         if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
         if (line.StartsWith('['))
         {
            // Every section header resets the flag, so a later [Connections] section is read as
            // well.
            inConnections = line.Equals("[Connections]", StringComparison.OrdinalIgnoreCase);
            continue;
         }
         if (!inConnections) continue;
         var equal = line.IndexOf('=');
         var key = (equal < 0 ? line : line.Substring(0, equal)).Trim();
         if (!key.StartsWith("DB.", StringComparison.OrdinalIgnoreCase)) continue;
         // A line with no '=' is rejected only when it starts with "DB."; other such lines were
         // skipped above.
         if (!Regex.IsMatch(key, @"^DB\.[A-Za-z0-9.]+$", RegexOptions.IgnoreCase) || equal < 0)
            Invalid("cheie DB. invalida.");
         // Keys are compared case-insensitively, so "db.a" and "DB.A" count as duplicates.
         if (!keys.Add(key)) Invalid("cheie duplicata: " + key);
         var fields = line[(equal+1)..].Split('|').Select(x => x.Trim()).ToArray();
         if (fields.Length != 5 || fields.Any(string.IsNullOrWhiteSpace))
            Invalid("sunt necesari exact 5 parametri nevidi, separati prin |.");
         var port = fields[2];
         if (!Regex.IsMatch(port, "^(?:[0-9]+|[A-Za-z][A-Za-z0-9_-]*)$")) Invalid("port/serviciu invalid.");
         // Names such as "gds_db" pass as service names. Numeric ports must lie between 1 and
         // 65535, so "70000" is rejected.
         if (char.IsDigit(port[0]) && (!int.TryParse(port, out var portNumber) || portNumber is < 1 or > 65535))
            Invalid("portul trebuie sa fie intre 1 si 65535.");
         options.Add(new(key, fields[0], fields[1], port, fields[3], fields[4]));
      }
      if (options.Count == 0) throw new InvalidDataException("Plati.ini nu contine conexiuni DB. valide in sectiunea [Connections].");
      return options;
   }
   static void Invalid(string reason) => throw new InvalidDataException($"Plati.ini, linia {lineNumber}: {reason}");
}
