/*
 * Loads a text configuration file of name=value lines into a dictionary keyed by the lowercased
 * name, '#' and the occurrence index. It offers typed getters and setters on that dictionary and
 * writes the values back into the original lines. OpenConfigurationFile must run first, since it
 * fills both the raw line array and the dictionary that RemoveParameterFromConfiguration and
 * UpdateConfigurationFile work from. On writing, a value replaces its own line if it has one;
 * otherwise it goes after the name's last line, then after a //<ENTRYPOINT=name> marker, then at
 * the end. Text from // onward on a line, even inside quotes, is ignored when parsing.
 */
namespace WBFSSync
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;

  internal class ConfigurationReader
  {
    #region Public Methods

    /// <summary>
    /// Returns true only when the entry exists and parses. Boolean.TryParse reads "true" or
    /// "false"; otherwise an integer is tried, so "-3" gives true and "0" gives false. Text that is
    /// neither leaves value false and returns false.
    /// </summary>
    public bool GetBoolArg(string Name, int order, out bool value)
    {
      Name = Name.ToLower();
      value = false;

      string v;
      if (ConfigurationParameters.TryGetValue(Name + '#' + order, out v))
      {
        bool f = Boolean.TryParse(v, out value);
        if (!f)
        {
          int i;
          f = Int32.TryParse(v, out i);
          value = (i != 0);
        }
        return f;
      }

      return false;
    }

    /// <summary>
    /// Order 0 is the first line with that name in the file. Returns false when the entry is
    /// missing or is not a number.
    /// </summary>
    public bool GetInt32Arg(string Name, int order, out int value)
    {
      Name = Name.ToLower();
      value = 0;

      string v;
      if (ConfigurationParameters.TryGetValue(Name + '#' + order, out v))
        return Int32.TryParse(v, out value);

      return false;
    }

    public bool GetInt64Arg(string Name, int order, out long value)
    {
      Name = Name.ToLower();
      value = 0;

      string v;
      if (ConfigurationParameters.TryGetValue(Name + '#' + order, out v))
        return Int64.TryParse(v, out value);

      return false;
    }

    public bool GetFloatArg(string Name, int order, out float value)
    {
      Name = Name.ToLower();
      value = 0;

      string v;
      if (ConfigurationParameters.TryGetValue(Name + '#' + order, out v))
        return Single.TryParse(v, out value);

      return false;
    }

    /// <summary>
    /// Keeps only the text between the first and last double quote, so a stored "C:\games" yields
    /// C:\games. An unquoted value returns false and leaves value empty.
    /// </summary>
    public bool GetStringArg(string Name, int order, out string value)
    {
      Name = Name.ToLower();
      value = "";

      string v;
      if (ConfigurationParameters.TryGetValue(Name + '#' + order, out v))
      {
        int i = v.IndexOf('"');
        int j = v.LastIndexOf('"');
        if (i >= 0 && j > i)
        {
          value = v.Substring(i + 1, j - i - 1);
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// With order 0 or above, only an existing entry is overwritten, and nothing is added when it
    /// is missing. A negative order appends at the first free index, for example name#2 when name#0
    /// and name#1 exist. Values are stored as 1 or 0, which GetBoolArg reads back through its
    /// integer path.
    /// </summary>
    public void SetBoolArg(string Name, int order, bool value)
    {
      Name = Name.ToLower();

      if (order >= 0)
      {
        string k = Name + '#' + order;
        if (ConfigurationParameters.ContainsKey(k))
        {
          ConfigurationParameters[k] = (value ? 1 : 0).ToString();
          return;
        }
      }
      else
      {
        int j; for (j = 0; ConfigurationParameters.ContainsKey(Name + '#' + j); j++) ;
        ConfigurationParameters.Add(Name + '#' + j, (value ? 1 : 0).ToString());
      }
    }
    
    public void SetInt32Arg(string Name, int order, int value)
    {
      Name = Name.ToLower();

      if (order >= 0)
      {
        string k = Name + '#' + order;
        if (ConfigurationParameters.ContainsKey(k))
        {
          ConfigurationParameters[k] = value.ToString();
          return;
        }
      }
      else
      {
        int j; for (j = 0; ConfigurationParameters.ContainsKey(Name + '#' + j); j++) ;
        ConfigurationParameters.Add(Name + '#' + j, value.ToString());
      }
    }

    public void SetInt64Arg(string Name, int order, long value)
    {
      Name = Name.ToLower();

      if (order >= 0)
      {
        string k = Name + '#' + order;
        if (ConfigurationParameters.ContainsKey(k))
        {
          ConfigurationParameters[k] = value.ToString();
          return;
        }
      }
      else
      {
        int j; for (j = 0; ConfigurationParameters.ContainsKey(Name + '#' + j); j++) ;
        ConfigurationParameters.Add(Name + '#' + j, value.ToString());
      }
    }
    
    public void SetFloatArg(string Name, int order, float value)
    {
      Name = Name.ToLower();

      if (order >= 0)
      {
        string k = Name + '#' + order;
        if (ConfigurationParameters.ContainsKey(k))
        {
          ConfigurationParameters[k] = value.ToString();
          return;
        }
      }
      else
      {
        int j; for (j = 0; ConfigurationParameters.ContainsKey(Name + '#' + j); j++) ;
        ConfigurationParameters.Add(Name + '#' + j, value.ToString());
      }
    }

    /// <summary>
    /// Wraps the value in quotes so GetStringArg finds it again. Inner quotes are kept, and
    /// GetStringArg's first/last rule still returns the whole inner text.
    /// </summary>
    public void SetStringArg(string Name, int order, string value)
    {
      Name = Name.ToLower();

      if (order >= 0)
      {
        string k = Name + '#' + order;
        if (ConfigurationParameters.ContainsKey(k))
        {
          ConfigurationParameters[k] = '"' + value + '"';
          return;
        }
      }
      else
      {
        int j; for (j = 0; ConfigurationParameters.ContainsKey(Name + '#' + j); j++) ;
        ConfigurationParameters.Add(Name + '#' + j, '"' + value + '"');
      }
    }

    /// <summary>
    /// p must contain '#', as the dictionary keys do, or Substring throws. Matching lines are
    /// counted in file order, and the method returns true with l at occurrence ix. With fewer
    /// occurrences it returns false, but l holds the last match, or -1 if there is none. For
    /// example, speed#1 with a single speed= line at index 5 gives false with l = 5.
    /// </summary>
    public bool GetParameterLine(string p, List<String> Lines, out int l)
    {
      l = -1;

      int n = p.IndexOf('#');

      string px = p.Substring(0, n).ToLower();
      int ix = Int32.Parse(p.Substring(n + 1));

      int m = 0;

      for (int j = 0; j < Lines.Count; j++)
      {
        string s = Lines[j].TrimStart();

        int i = s.IndexOf(@"//");
        if (i >= 0)
          s = s.Remove(i);

        if (s.Length == 0)
          continue;

        int e = s.IndexOf('=');
        // e > 0 requires a non-empty name before '=', which matches how OpenConfigurationFile
        // numbers occurrences.
        if (e > 0)
        {
          string p0 = s.Substring(0, e).Trim().ToLower();
          if (p0 == px)
          {
            l = j;
            if (m++ == ix)
              return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Dictionary entries are removed from index 0 upward, stopping at the first missing index. The
    /// line pass then drops every line that assigns this name.
    /// </summary>
    public void RemoveParameterFromConfiguration(string parameter)
    {
      parameter = parameter.ToLower();

      int i;
      for (i = 0; ConfigurationParameters.ContainsKey(parameter + '#' + i); i++)
        ConfigurationParameters.Remove(parameter + '#' + i);

      List<string> L = new List<string>(ConfigurationLines);

      // Walks backward and reads from the unmodified ConfigurationLines, so index i still points
      // to the same line in L after removals at higher indexes.
      for (i = L.Count - 1; i >= 0; i--)
      {
        string s = ConfigurationLines[i].TrimStart();

        int j = s.IndexOf("//");
        if (j >= 0)
          s = s.Remove(j);

        if (s.Length == 0)
          continue;

        int e = s.IndexOf('=');
        if (e > 0)
        {
          string p = s.Substring(0, e).Trim().ToLower();
          if (p == parameter)
            L.RemoveAt(i);
        }
      }

      ConfigurationLines = new string[L.Count];
      L.CopyTo(ConfigurationLines);
    }

    /// <summary>
    /// Maps the lowercased name in each //&lt;ENTRYPOINT=name&gt; line to that line's index; the
    /// marker must start the trimmed line. The prefix is 14 characters, so the name runs from 14 to
    /// the first '&gt;'. Only the first marker for a name is kept.
    /// </summary>
    public void BuildEntryPointMap(List<string> Lines, ref Dictionary<string, int> map)
    {
      map.Clear();

      for (int i = 0; i < Lines.Count; i++)
      {
        string s = Lines[i].TrimStart();

        int j = s.IndexOf("//");
        if (j == 0 && s.Length > 14 && s.StartsWith("//<ENTRYPOINT="))
        {
          j = s.IndexOf('>');
          if (j >= 0)
          {
            string k = s.Substring(14, j - 14).ToLower();
            if (!map.ContainsKey(k))
              map.Add(k, i);
          }
        }
      }
    }

    /// <summary>
    /// Returns false when the file is missing or reading throws, and the exception is logged.
    /// </summary>
    public bool OpenConfigurationFile(string file)
    {
      try
      {
        if (!File.Exists(file)) return (false);

        ConfigurationParameters.Clear();

        ConfigurationLines = File.ReadAllLines(file, System.Text.Encoding.Default);

        for (int i = 0; i < ConfigurationLines.Length; i++)
        {
          string s = ConfigurationLines[i].TrimStart();

          int j = s.IndexOf("//");
          if (j >= 0)
            s = s.Remove(j);

          if (s.Length == 0)
            continue;

          int e = s.IndexOf('=');
          if (e > 0)
          {
            string p = s.Substring(0, e).Trim().ToLower();
            string v = s.Substring(e + 1).Trim();

            // Repeated names get successive indexes, so a second "speed=" line becomes speed#1, in
            // line with GetParameterLine's count.
            int x; for (x = 0; ConfigurationParameters.ContainsKey(p + '#' + x); x++) ;
            ConfigurationParameters.Add(p + '#' + x, v);
          }
        }

        return (true);
      }
      catch (Exception ex)
      {
        Log.LogException(ex);
      }

      return (false);
    }

    /// <summary>
    /// Edits a copy of the loaded lines and writes it to file, which must already exist;
    /// ConfigurationLines itself stays unchanged. Names are written lowercased, as taken from the
    /// keys.
    /// </summary>
    public bool UpdateConfigurationFile(string file)
    {
      try
      {
        if (!File.Exists(file)) return (false);

        Dictionary<string, int> emap = new Dictionary<string, int>();
        List<string> L = new List<string>(ConfigurationLines);

        BuildEntryPointMap(L, ref emap);

        // Sorting keeps the entries of one name together.
        foreach (string p in ConfigurationParameters.Keys.OrderBy(k => k))
        {
          string v = ConfigurationParameters[p];

          string px = p.Substring(0, p.IndexOf('#'));

          int l;
          if (GetParameterLine(p, L, out l))
          {
            string s = px + '=' + v;
            // A trailing comment is kept by appending it to the new name=value text, but the
            // line's original spacing is lost.
            int i = L[l].IndexOf(@"//");
            if (i > 0)
              s += L[l].Substring(i);
            L[l] = s;
            continue;
          }

          // The name exists but has fewer occurrences, so the new line follows its last
          // occurrence.
          if (l >= 0)
          {
            L.Insert(l + 1, px + '=' + v);
            continue;
          }

          if (emap.TryGetValue(px, out l))
          {
            // The map is rebuilt from the current lines before inserting, since earlier inserts
            // may have moved the marker, and the marker is read from the new map.
            BuildEntryPointMap(L, ref emap);
            l = emap[px] + 1;
            L.Insert(l, px + '=' + v);
            continue;
          }

          // With neither a line nor a marker for the name, the entry is appended at the end.
          L.Add(px + '=' + v);
        }

        File.WriteAllLines(file, L.ToArray(), System.Text.Encoding.Default);

        return (true);
      }
      catch (Exception ex)
      {
        Log.LogException(ex);
      }

      return (false);
    }

    #endregion

    #region Private Fields

    /// <summary>
    /// The raw lines as read, comments and blank lines included, so the layout survives a rewrite.
    /// </summary>
    private string[] ConfigurationLines;

    /// <summary>
    /// Values are the trimmed text after '='; string values keep their quotes.
    /// </summary>
    private Dictionary<string, string> ConfigurationParameters = new Dictionary<string, string>();

    #endregion
  }
}
