/*
 * Draws a three-column transfer summary (upload speed, running transfers with queue size,
 * remaining time) as a self-painted control. Callers push new values through Update, which stores
 * display strings in fields and repaints only when the input differs from the previous call.
 * OnPaint reads those fields and draws them with the control's own fonts, which are released in
 * Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace SelnoLia {
  public sealed class TraySummary : Control {
    int queued;
    readonly Font captionFont=new Font("Segoe UI",8.2F),valueFont=new Font("Segoe UI Semibold",19F),timeFont=new Font("Segoe UI Semibold",12F);
    /// <summary>
    /// state holds the key of the last Update call; it begins empty, and a built key always
    /// contains separators, so the first call always repaints.
    /// </summary>
    string speed="0 B/s",count="0",eta="Měřím",state="";
    public TraySummary(){
      SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
      AccessibleName="Souhrn přenosů";
    }
    public void Update(string rate,int active,int waiting,string estimate,bool running){
      // A null estimate becomes empty and its prefixes are shortened, e.g. "Celkem zbývá asi 5
      // min" becomes "asi 5 min"; the accessible name keeps the full estimate.
      string etaText=(estimate??"").Replace("Celkem zbývá asi ","asi ").Replace("Celkový čas: ","");
      // Joining all inputs into one key lets an identical repeat call return before any field
      // changes or Invalidate.
      string next=rate+"|"+active+"|"+waiting+"|"+etaText+"|"+running;
      if(state==next)return;state=next;queued=waiting;speed=running?rate:"Pauza";
      count=active.ToString();eta=running?etaText:"Pozastaveno";
      AccessibleName="Upload "+speed+", "+active+" běží, "+waiting+" čeká, "+estimate;
      Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e){
      var g=e.Graphics;g.Clear(DesktopAppearance.Card);
      g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
      // Integer division: at width 301 each column is 100 px, and dividers fall at x 100 and 200.
      int width=Width/3;
      string[] labels={"Celkový upload","Přenosy","Celkem zbývá"};
      string[] labelValues={speed,count+" běží",eta};
      using(var format=new StringFormat{Trimming=StringTrimming.EllipsisCharacter})
      for(int i=0;i<3;i++){
        using(var labelBrush=new SolidBrush(DesktopAppearance.Muted))
          g.DrawString(labels[i],captionFont,labelBrush,new RectangleF(i*width+10,5,width-15,20),format);
        using(var valueBrush=new SolidBrush(i==1?DesktopAppearance.Text:DesktopAppearance.Accent))
          g.DrawString(labelValues[i],i==2?timeFont:valueFont,valueBrush,new RectangleF(i*width+10,29,width-15,Height-30),format);
        // Only the middle column gets a third line, the queued count, at y 60.
        if(i==1){using(var detailBrush=new SolidBrush(DesktopAppearance.Muted))
          g.DrawString(queued+" ve frontě",captionFont,detailBrush,new RectangleF(i*width+10,60,width-15,18),format);}
        if(i>0)using(var line=new Pen(DesktopAppearance.Line))g.DrawLine(line,i*width,9,i*width,Height-9);
      }
    }
    protected override void Dispose(bool disposing){
      if(disposing){captionFont.Dispose();valueFont.Dispose();timeFont.Dispose();}base.Dispose(disposing);
    }
  }
}
