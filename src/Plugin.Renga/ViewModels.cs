/*
 * Plain row classes that hold display values for several lists: syntax messages, data mappings,
 * items, coverage and IDS checks. Most members are settable string or integer properties with no
 * logic. Only IdsRow reacts to changes: setting Use runs its Changed callback.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace IxtaTix {
  // -------- список синтаксиса --------
  public class SynView {
    public string File { get; set; }
    public int    Line { get; set; }
    public string SevTitle { get; set; }
    public string Msg { get; set; }
    public string Sev { get; set; }
  }

  public class DataView {
    /// <summary>
    /// Row is a public field rather than a property, so WPF property binding does not see it. It
    /// keeps the source MapDataRow next to its display strings.
    /// </summary>
    public MapDataRow Row;
    public string Cls { get; set; }
    public string Pset { get; set; }
    public string Prop { get; set; }
    public string Source { get; set; }
    public int N { get; set; }
    public string Filled { get; set; }
    public string Status { get; set; }
    public string Sev { get; set; }
  }

  // -------- список элементов --------
  public class ItemView {
    public string Uid { get; set; }
    public string Name { get; set; }
    public string What { get; set; }
  }

  public class CoverView {
    public string Ids { get; set; }
    public string Spec { get; set; }
    public string Cls { get; set; }
    public string Pset { get; set; }
    public string Prop { get; set; }
    public string Card { get; set; }
    public string Status { get; set; }
    public string Note { get; set; }
    public string Sev { get; set; }
  }

  // -------- строки окна «Проверка по IDS» --------
  public class IdsRow {
    bool use;
    /// <summary>
    /// Changed runs on every assignment to Use, even when the value is unchanged. It may be null.
    /// </summary>
    public Action Changed;
    public string Path { get; set; }
    public string Label { get; set; }
    public int Specs { get; set; }
    public string Classes { get; set; }
    /// <summary>
    /// The backing field is assigned before Changed runs, so a handler that reads Use sees the new
    /// value.
    /// </summary>
    public bool Use { get { return use; } set { use = value; Changed?.Invoke(); } }
  }

  public class SpecRow {
    /// <summary>
    /// Index is a field, not a property, so bindings ignore it. It can still be read in code to map
    /// the row back.
    /// </summary>
    public int Index;
    public string Ids { get; set; }
    public string Name { get; set; }
    public int Total { get; set; }
    public int Failed { get; set; }
    public string St { get; set; }
    /// <summary>
    /// StBrush carries the WPF colour that goes with the St text.
    /// </summary>
    public Brush StBrush { get; set; }
  }

  public class ItemRow {
    public int Index;
    public string Name { get; set; }
    public string Count { get; set; }
    public string Level { get; set; }
    public string Errs { get; set; }
    public string ErrsFull { get; set; }
    public string Ids { get; set; }
  }
}
