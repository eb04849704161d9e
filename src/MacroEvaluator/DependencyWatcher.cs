/*
 * Tracks the effect of changing one element. Built before the change, it keeps the element's Down
 * and Up lists as they were. WatchChange, called after the change, rebuilds the dependency lists
 * of the element and of its old and new neighbours, then re-evaluates the affected elements and
 * redraws. The evaluation set is the old Up list, the new Up list and the element itself.
 */
namespace MacroEvaluator {
  public class CDependencyWatcher {
    private CDependencyStack m_OrigDownList;
    private CDependencyStack m_OrigUpList;
    public CDependencyStack m_UpdateList;

    public CDependencyWatcher (CBaseElement Elem) {
      if (Elem != null) {
        m_OrigDownList = new CDependencyStack(Elem.m_DownList);
        m_OrigUpList = new CDependencyStack(Elem.m_UpList);
      } else {
        m_OrigDownList = new CDependencyStack();
        m_OrigUpList = new CDependencyStack();
      }
      // Starts from the old Up list plus the element, so elements that were in its Up list before
      // the change are still re-evaluated.
      m_UpdateList = new CDependencyStack(m_OrigUpList);
      if (Elem != null) {
        m_UpdateList.Add(Elem.m_sName);
      }
    }

    public void WatchChange (CBaseElement Elem, CEvaluator Eval, CMacroDrawingContext MDC) {
      // With a null element every list is empty, so WatchChange only redraws.
      if (Elem != null) {
        Elem.UpdateDownList(Eval);
      }
      // Reevaluate lower stream objects
      // Now Down list should be correct, but Up list are not updated yet.
      int i;
      // All Down lists are rebuilt here and above before any Up list is rebuilt below.
      for (i=0; i<m_OrigUpList.m_ElemList.Count; ++i) {
        CBaseElement El = Eval.GetElement(m_OrigUpList.Get(i));
        if (El != null) {
          El.UpdateDownList(Eval);
        }
      }
      // Up list
      if (Elem != null) {
        Elem.UpdateUpList(Eval);
        for (i=0; i<Elem.m_DownList.m_ElemList.Count; ++i) {
          CBaseElement El = Eval.GetElement(Elem.m_DownList.Get(i));
          if (El != null) {
            El.UpdateUpList(Eval);
          }
        }
      }
      // Down list
      for (i=0; i<m_OrigDownList.m_ElemList.Count; ++i) {
        CBaseElement El = Eval.GetElement(m_OrigDownList.Get(i));
        if (El != null) {
          El.UpdateUpList(Eval);
        }
      }

      // Calculated new update list
      if (Elem != null) {
        m_UpdateList.Merge(Elem.m_UpList);
        m_UpdateList.Add(Elem.m_sName);
      }

      // Reset evaluated status
      for (i=0; i<m_UpdateList.m_ElemList.Count; ++i) {
        CBaseElement El = Eval.GetElement(m_UpdateList.Get(i));
        if (El != null) {
          El.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
        }
      }

      // Evaluate
      for (i=0; i<m_UpdateList.m_ElemList.Count; ++i) {
        CBaseElement El = Eval.GetElement(m_UpdateList.Get(i));
        if (El != null) {
          El.TryEvaluate(Eval);
        }
      }
      MDC.Draw(EDrawingFlags.UseLastFlags);
    }
  }
}
