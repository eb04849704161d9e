/*
 * Keeps the view state of the drawing preview: origin, scale and viewport size. From these it
 * derives a forward and an inverse transformation matrix and the visible model rectangle. Drawing
 * goes to an off-screen 24-bit bitmap through m_Gr. Every view change (Resize, SetScale,
 * MoveOrigin, FitRect) rebuilds the matrices and redraws. Draw asks the evaluator for the elements
 * to show, splits them by selection state and paints them before invalidating the control. Save
 * and Load persist the origin and scale as XML, and Load only rebuilds the matrices without
 * redrawing.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MacroEvaluator {
  public class CMacroDrawingContext {
    private double m_dOrigX;
    private double m_dOrigY;
    /// <summary>
    /// Pixels per model unit; SetScale and FitRect keep it within 0.001 to 10000.
    /// </summary>
    public double m_dScale;
    /// <summary>
    /// Model-space rectangle seen in the viewport; its Y is the top edge and its Height is negative
    /// because the y axis is flipped.
    /// </summary>
    public RectangleF m_ViewRect;
    private int m_iVPortDimX;
    private int m_iVPortDimY;
    public Control m_DrawCtrl;
    // Evaluator
    private CEvaluator m_ME;
    //
    public Bitmap m_MemBmap;
    public Graphics m_Gr;
    public GraphicsPath m_HelpGP;
    // Transformation
    public Matrix m_TransformM;
    public Matrix m_InvM;
    // Drawing list
    private EDrawingFlags m_LastDrawingFlags;
    private List<CBaseElement> m_DrawList;
    private List<CBaseElement> m_UnselList;
    private List<CBaseElement> m_HighlightList;
    private List<CBaseElement> m_SelectList;

    public CMacroDrawingContext (Control DrawCtrl, CEvaluator ME) {
      m_dOrigX  = 0.0;
      m_dOrigY  = 0.0;
      m_dScale = 5.0;

      m_MemBmap = null;
      m_Gr = null;
      m_DrawCtrl = DrawCtrl;

      m_ME = ME;

      m_HelpGP = new GraphicsPath();

      m_TransformM = new Matrix();
      m_InvM = new Matrix();

      m_LastDrawingFlags = EDrawingFlags.None;
      m_DrawList = new List<CBaseElement>();
      m_UnselList = new List<CBaseElement>();
      m_HighlightList = new List<CBaseElement>();
      m_SelectList = new List<CBaseElement>();

      // Must come last: Resize draws at once, which needs the evaluator and the lists set above.
      this.Resize(m_DrawCtrl.ClientSize.Width, m_DrawCtrl.ClientSize.Height);
    }

    /// <summary>
    /// Matrix calls prepend, so a point is first shifted by the negated origin, then scaled with y
    /// flipped, then moved to the viewport center. Example: with a viewport of 800x600, scale 5 and
    /// origin (10, 20), model point (10, 20) lands at pixel (400, 300) and (20, 30) at (450, 250).
    /// </summary>
    void UpdateTranformationMatrix () {
      m_TransformM.Reset();
      // Transformation from MDC coord to physical coord
      m_TransformM.Translate(m_iVPortDimX/2, m_iVPortDimY/2);
      m_TransformM.Scale((float)m_dScale, (float)-m_dScale);
      m_TransformM.Translate((float)-m_dOrigX, (float)-m_dOrigY);
      // Inversed matrix
      m_InvM.Dispose();
      m_InvM = m_TransformM.Clone();
      m_InvM.Invert();
      // View rectangle
      double dWidth = (double)m_iVPortDimX/m_dScale;
      double dHeight = (double)m_iVPortDimY/m_dScale;
      m_ViewRect.X = (float)(m_dOrigX-dWidth/2.0);
      m_ViewRect.Y = (float)(m_dOrigY+dHeight/2.0);
      m_ViewRect.Width = (float)dWidth;
      m_ViewRect.Height = (float)-dHeight;
    }

    public void Resize (int iXDim, int iYDim) {
      m_iVPortDimX = iXDim;
      m_iVPortDimY = iYDim;

      // The previous Graphics and bitmap are disposed before new ones of the new size are made.
      if (m_Gr != null) {m_Gr.Dispose();}
      if (m_MemBmap != null) {m_MemBmap.Dispose();}
      m_MemBmap = new Bitmap(iXDim, iYDim, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
      m_Gr = Graphics.FromImage(m_MemBmap);

      UpdateTranformationMatrix();
      Draw(EDrawingFlags.UseLastFlags);
    }

    public void SetScale (double dScale) {
      m_dScale = dScale;
      if (m_dScale > 10000.0) {
        m_dScale = 10000.0;
      }
      if (m_dScale < 0.001) {
        m_dScale = 0.001;
      }
      UpdateTranformationMatrix();
      Draw(EDrawingFlags.UseLastFlags);
    }

    public void MoveOrigin (double dXDelta, double dYDelta) {
      m_dOrigX += dXDelta;
      m_dOrigY += dYDelta;
      UpdateTranformationMatrix();
      Draw(EDrawingFlags.UseLastFlags);
    }

    public void FitRect (RectangleF R) {
      // The center is taken before width and height are raised to at least 1, so the clamping does
      // not move it.
      m_dOrigX = (R.Left+R.Right)/2.0f;
      m_dOrigY = (R.Bottom+R.Top)/2.0f;
      if (R.Width < 1.0f) {R.Width = 1.0f;}
      if (R.Height < 1.0f) {R.Height = 1.0f;}
      double dScaleX = (double)m_iVPortDimX/(double)R.Width;
      double dScaleY = (double)m_iVPortDimY/(double)R.Height;
      // The smaller ratio wins so the whole rectangle fits. Example: an 800x600 viewport and a
      // 200x100 rectangle give ratios 4 and 6, so the scale is 4.
      m_dScale = Math.Min(dScaleX, dScaleY);
      if (m_dScale > 10000.0) {
        m_dScale = 10000.0;
      }
      if (m_dScale < 0.001) {
        m_dScale = 0.001;
      }
      UpdateTranformationMatrix();
      this.Draw(EDrawingFlags.UseLastFlags);
    }

    public System.Drawing.Point PhysCoord2MDC (PointF Pt) {
      PointF[] Points;
      Points = new PointF[] {Pt};
      m_TransformM.TransformPoints(Points);
      // Applies the forward matrix and truncates the result to whole pixels.
      return new System.Drawing.Point((int)Points[0].X, (int)Points[0].Y);
    }

    public PointF MDCCoord2Phys (System.Drawing.Point Pt) {
      PointF[] Points;
      Points = new PointF[] {Pt};
      // Uses the inverse matrix, so it undoes PhysCoord2MDC up to the pixel truncation.
      m_InvM.TransformPoints(Points);
      return Points[0];

    }

    public int PhysDimension2MDC (double dDim) {
      // Caps the scaled length at int.MaxValue before the cast.
      return (int)Math.Min(m_dScale*dDim, int.MaxValue);
    }

    public void Draw (EDrawingFlags eFlags) {
      // UseLastFlags replaces the requested flags with the stored ones.
      if ((eFlags&EDrawingFlags.UseLastFlags) != 0) {
        eFlags = this.m_LastDrawingFlags;
      }
      EElemType eTypeFlags;
      if ((eFlags&EDrawingFlags.ShowVirtSegs) != 0) {
        eTypeFlags = EElemType.AnyObject;
      } else {
        // Without ShowVirtSegs the virtual segment type is masked out of the element types to
        // list.
        eTypeFlags = EElemType.AnyObject&~EElemType.VirtualSeg;
      }

      // Creating list of objects
      m_ME.ListElements(eTypeFlags, m_DrawList);
      // Split the list into unselected objects list and selected objects lists
      m_ME.SplitElementsBySelection(
        m_DrawList, 
        m_UnselList,
        m_HighlightList,
        m_SelectList);

      // Unselected, then highlighted, then selected elements are painted in that order, so
      // selected ones end up on top.
      m_Gr.Clear(System.Drawing.Color.OldLace);
      foreach (CBaseElement El in m_UnselList) {
        El.Draw(this, eFlags);
      }
      foreach (CBaseElement El in m_HighlightList) {
        El.Draw(this, eFlags);
      }
      foreach (CBaseElement El in m_SelectList) {
        El.Draw(this, eFlags);
      }

      // Only flags requested explicitly are remembered for later UseLastFlags draws.
      if ((eFlags&EDrawingFlags.UseLastFlags) == 0) {
        m_LastDrawingFlags = eFlags;
      }
      // The drawing above only touched the bitmap; invalidating makes the control repaint.
      m_DrawCtrl.Invalidate();
    }

    //*********************************************************
    public void Save (XmlDocument XMLDoc, XmlNode Parent) {
      // Values are written as the text of OriginX, OriginY and Scale elements under a Preview
      // element of Parent.
      XmlNode View = XMLHelper.CXMLHelper.ForcedGetNode(XMLDoc, Parent, XmlNodeType.Element, "Preview");
      XmlNode N;
      N = XMLHelper.CXMLHelper.ForcedGetNode(XMLDoc, View, XmlNodeType.Element, "OriginX");
      N.InnerText = Convert.ToString(m_dOrigX);
      N = XMLHelper.CXMLHelper.ForcedGetNode(XMLDoc, View, XmlNodeType.Element, "OriginY");
      N.InnerText = Convert.ToString(m_dOrigY);
      N = XMLHelper.CXMLHelper.ForcedGetNode(XMLDoc, View, XmlNodeType.Element, "Scale");
      N.InnerText = Convert.ToString(m_dScale);
    }

    public bool Load (XmlNode Parent) {
      bool bMissing;
      bool bAllInvalid;
      bool bFieldInvalid;

      // Missing or unreadable values fall back to origin (0, 0) and scale 1000.
      m_dOrigX = XMLHelper.CXMLHelper.GetXMLNodeAsDouble(Parent, "OriginX", 0.0, out bMissing, out bAllInvalid);
      m_dOrigY = XMLHelper.CXMLHelper.GetXMLNodeAsDouble(Parent, "OriginY", 0.0, out bMissing, out bFieldInvalid);
      bAllInvalid = bAllInvalid && bFieldInvalid;
      m_dScale = XMLHelper.CXMLHelper.GetXMLNodeAsDouble(Parent, "Scale", 1000.0, out bMissing, out bFieldInvalid);
      bAllInvalid = bAllInvalid && bFieldInvalid;

      UpdateTranformationMatrix();
      
      // True only when all three values were invalid. Nothing is redrawn here, so a Draw call must
      // follow for the view to change.
      return bAllInvalid;
    }    
  }
}
