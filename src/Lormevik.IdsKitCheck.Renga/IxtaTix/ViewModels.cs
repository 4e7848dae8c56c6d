using System.Windows;
using AgrIdsEngine;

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
    public string Uid;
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
}
