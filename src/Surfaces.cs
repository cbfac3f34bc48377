/*
 * Custom-painted WinForms chrome: an owner-drawn base control and two panels built on it, a
 * sidebar listing chats and a top bar. Each panel redraws everything in OnPaint and, while
 * drawing, rebuilds a list of hit rectangles tagged with string ids. Mouse moves look up the id
 * under the pointer to set the hover state and cursor and to repaint, and clicks raise Command
 * with that id. Hit rectangles come from the last paint, so hover and clicks work only after a
 * paint. The public fields do not repaint on their own, so a change shows only after the next
 * Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

class Surface : Control{
    public Surface(){
        // These flags route all drawing through OnPaint with double buffering, and they repaint on
        // every resize so layouts computed from Width and Height stay current.
        SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        // Clearing Selectable keeps the control from taking focus when it is clicked.
        SetStyle(ControlStyles.Selectable,false);
        DoubleBuffered=true;
        BackColor=Th.BG;
    }
    protected static int D(int v){return Gfx.D(v);}
    /// <summary>
    /// The list is walked from last-added to first, so a rectangle registered later wins where two
    /// overlap; this is why the delete ✕ resolves to "del:i" rather than the "chat:i" row beneath
    /// it. Returns null when nothing is hit.
    /// </summary>
    protected static string HitId(List<Hot> hot,Point p){
        for(int i=hot.Count-1;i>=0;i--)if(hot[i].R.Contains(p))return hot[i].Id;
        return null;
    }
    /// <summary>
    /// Draws a ring of radius 0.55r plus eight spokes 45° apart, each running from 0.82r to r; for
    /// r=8 that is a ring of radius 4.4 and spokes from 6.56 to 8.
    /// </summary>
    protected static void Gear(Graphics g,float cx,float cy,float r,Color c){
        using(Pen pen=new Pen(c,1.6f)){
            g.DrawEllipse(pen,cx-r*0.55f,cy-r*0.55f,r*1.1f,r*1.1f);
            pen.Width=2.2f;pen.StartCap=LineCap.Round;pen.EndCap=LineCap.Round;
            for(int i=0;i<8;i++){double a=i*Math.PI/4;g.DrawLine(pen,(float)(cx+Math.Cos(a)*r*0.82),(float)(cy+Math.Sin(a)*r*0.82),(float)(cx+Math.Cos(a)*r),(float)(cy+Math.Sin(a)*r));}
        }
    }
}

/// <summary>
/// A scrollable chat list sits between a fixed header and a fixed footer. The footer holds the
/// model panel and the Status and settings rows.
/// </summary>
class Sidebar:Surface{
    public List<Chat> Chats=new List<Chat>();
    public Chat Current;
    public string ModelName="Модель сонгоогүй";
    /// <summary>
    /// Status colour code: 2 is OK, 1 is warning, 3 is error and any other value is off; only 2
    /// sets the last argument of Gfx.Dot.
    /// </summary>
    public int Dot;
    public string StateText="";
    public bool StatusOn;
    /// <summary>
    /// Raised on click with one of "new", "chat:i", "del:i", "model", "status" or "settings", where
    /// i is the Chats index at the last paint.
    /// </summary>
    public event Action<string> Command;
    string hover;
    List<Hot> hot=new List<Hot>();
    /// <summary>
    /// Pixel offset of the list; the wheel handler can push it out of range, and OnPaint clamps it
    /// before drawing.
    /// </summary>
    int scroll;
    int RowH(){return D(38);}
    int ListTop(){return D(154);}
    /// <summary>
    /// Reserves D(188) at the bottom for the footer rows; on a short control this can fall above
    /// ListTop, and the band height is then clamped to zero.
    /// </summary>
    int ListBottom(){return Height-D(188);}

    /// <summary>
    /// Returns the number after the first colon of the hover id, e.g. "del:3" gives 3; ids without
    /// a colon or number, such as "new", give -1.
    /// </summary>
    int HoverIndex(){
        if(hover==null)return -1;
        int c=hover.IndexOf(':');
        if(c<0)return -1;
        int idx;
        if(int.TryParse(hover.Substring(c+1),out idx))return idx;
        return -1;
    }
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;Gfx.Smooth(g);
        g.Clear(Th.SIDE);
        hot.Clear();
        int w=Width,h=Height;
        int pad=D(14);
        int iw=w-2*pad-1;
        using(Pen line=new Pen(Th.DIV,2f))g.DrawLine(line,w-1,0,w-1,h);
        // Vector mark + wordmark + Studio chip.
        Logo.Draw(g,new RectangleF(pad+D(2),D(18),D(30),D(30)),-1);
        int ww=Gfx.Width("Eltenix AI",Th.Brand);
        TextRenderer.DrawText(g,"Eltenix AI",Th.Brand,new Rectangle(pad+D(42),D(18),ww+D(6),D(30)),Th.FG,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        Rectangle chip=new Rectangle(pad+D(42)+ww+D(10),D(26),Gfx.Width("Studio",Th.Tiny)+D(16),D(18));
        Gfx.Fill(g,Th.SEL,chip,D(9));
        TextRenderer.DrawText(g,"Studio",Th.Tiny,chip,Th.SUB,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.HorizontalCenter|TextFormatFlags.EndEllipsis);
        // Mono "Шинэ чат" pill (bg=FG, text=INV) + glow + plus + Ctrl+N key.
        Rectangle pill=new Rectangle(pad,D(66),iw,D(42));
        bool ph=hover=="new";
        if(ph)Gfx.Glow(g,pill,D(13),Th.FG,5,34);
        Gfx.Fill(g,ph?Th.FGH:Th.FG,pill,D(13));
        float pcx=pill.X+D(24),pcy=pill.Y+pill.Height/2f,ps=D(6);
        using(Pen plus=new Pen(Th.INV,1.8f)){plus.StartCap=LineCap.Round;plus.EndCap=LineCap.Round;g.DrawLine(plus,pcx-ps,pcy,pcx+ps,pcy);g.DrawLine(plus,pcx,pcy-ps,pcx,pcy+ps);}
        TextRenderer.DrawText(g,"Шинэ чат",Th.UiB,new Rectangle(pill.X+D(44),pill.Y,pill.Width-D(50),pill.Height),Th.INV,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        int kw=Gfx.Width("Ctrl+N",Th.Tiny);
        TextRenderer.DrawText(g,"Ctrl+N",Th.Tiny,new Rectangle(pill.Right-kw-D(14),pill.Y,kw+D(4),pill.Height),Color.FromArgb(150,Th.INV),TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        hot.Add(new Hot(pill,"new"));
        // "СҮҮЛИЙН ЯРИА" caption + divider.
        TextRenderer.DrawText(g,"СҮҮЛИЙН ЯРИА",Th.Tiny,new Rectangle(pad+D(8),D(124),iw,D(20)),Th.MUTED,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        using(Pen ld=new Pen(Th.DIV,1.6f))g.DrawLine(ld,pad+D(8),D(146),pad+iw-D(8),D(146));
        int lt=ListTop(),lb=ListBottom();
        int rowH=RowH();
        // Scroll range is the overflow of all rows past the band, e.g. 10 chats × 38 = 380 against
        // a 300-pixel band gives 80; a list that fits gives 0.
        int maxScroll=Math.Max(0,Chats.Count*rowH-(lb-lt));
        // The upper clamp runs before the lower one, so when maxScroll is 0 the offset always ends
        // at 0.
        if(scroll>maxScroll)scroll=maxScroll;
        if(scroll<0)scroll=0;
        Rectangle band=new Rectangle(0,lt,w-1,Math.Max(0,lb-lt));
        // Clipping keeps partly scrolled rows from painting over the header and footer.
        g.SetClip(band);
        if(Chats.Count==0){
            // The empty-state art is placed D(90) below the list top, or a third of the band if
            // that is smaller, so it still fits a short band.
            float cx=w/2f,cy=lt+Math.Min(D(90),(lb-lt)/3f);
            Gfx.Halo(g,cx,cy,D(56),Th.A1,30);
            Ico.Draw(g,"chat",cx,cy-D(2),D(15),Th.SUB,1.6f);
            TextRenderer.DrawText(g,"Түүх хоосон байна",Th.UiB,new Rectangle(pad,(int)cy+D(30),iw,D(22)),Th.SUB,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.HorizontalCenter|TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g,"Эхний яриагаа эхлүүлээрэй",Th.Tiny,new Rectangle(pad,(int)cy+D(52),iw,D(18)),Th.MUTED,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.HorizontalCenter|TextFormatFlags.EndEllipsis);
        }
        int hi=HoverIndex();
        for(int i=0;i<Chats.Count;i++){
            int y=lt+i*rowH-scroll;
            // Skips rows wholly outside the band; rows cut by its edges are still drawn, and only
            // their part inside the band is registered as a hit rectangle.
            if(y+rowH<lt||y>lb)continue;
            Rectangle row=new Rectangle(pad,y,iw,rowH-D(2));
            bool sel=Chats[i]==Current;
            // The row highlight shows whether the pointer is on the row itself or on its ✕, since
            // both ids carry the same index.
            bool rh=hi==i&&hover!=null&&(hover.StartsWith("chat:")||hover.StartsWith("del:"));
            if(sel){Gfx.Fill(g,Th.SEL,row,D(10));Gfx.Fill(g,Th.FG,new Rectangle(row.X+D(3),row.Y+D(9),D(3),row.Height-D(18)),D(2));}
            else if(rh){Gfx.Fill(g,Th.HOVER,row,D(10));}
            // When the row is hovered, the title is narrowed by D(28) to leave room for the ✕.
            int textR=row.Width-D(28)-(rh?D(28):0);
            TextRenderer.DrawText(g,Chats[i].Title,sel?Th.UiB:Th.Ui,new Rectangle(row.X+D(16),row.Y,textR,row.Height),sel?Th.FG:Th.SUB,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
            // The row is registered before its ✕ so that HitId, searching newest first, picks the
            // ✕ where they overlap.
            hot.Add(new Hot(Rectangle.Intersect(row,band),"chat:"+i));
            if(rh){ // hover-only delete ✕
                Rectangle x=new Rectangle(row.Right-D(32),row.Y+D(4),D(26),row.Height-D(8));
                bool xh=hover=="del:"+i;
                if(xh)Gfx.Fill(g,Th.HOVER2,x,D(8));
                float cx=x.X+x.Width/2f,cy2=x.Y+x.Height/2f,d=D(4);
                using(Pen p=new Pen(xh?Th.FG:Th.MUTED,1.6f)){p.StartCap=LineCap.Round;p.EndCap=LineCap.Round;g.DrawLine(p,cx-d,cy2-d,cx+d,cy2+d);g.DrawLine(p,cx-d,cy2+d,cx+d,cy2-d);}
                hot.Add(new Hot(Rectangle.Intersect(x,band),"del:"+i));
            }
        }
        g.ResetClip();
        // Model panel: status dot, model name and state text.
        Rectangle panel=new Rectangle(pad,h-D(178),iw,D(60));
        bool mh=hover=="model";
        Gfx.Fill(g,mh?Th.HOVER:Th.BG,panel,D(14));
        Gfx.Frame(g,panel,D(14));
        Color cdot=Dot==2?Th.OK:Dot==1?Th.WARN:Dot==3?Th.ERR:Th.OFF;
        Gfx.Dot(g,panel.X+D(21),panel.Y+panel.Height/2f,D(5),cdot,Dot==2);
        TextRenderer.DrawText(g,ModelName,Th.UiB,new Rectangle(panel.X+D(36),panel.Y+D(10),panel.Width-D(46),D(22)),Th.FG,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g,StateText,Th.Tiny,new Rectangle(panel.X+D(36),panel.Y+D(32),panel.Width-D(46),D(18)),Th.MUTED,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        hot.Add(new Hot(panel,"model"));
        // "Status" row with chart icon; highlighted while selected.
        Rectangle statusRow=new Rectangle(pad,h-D(108),iw,D(40));
        bool srh=hover=="status";
        if(StatusOn){Gfx.Fill(g,Th.SEL,statusRow,D(12));Gfx.Fill(g,Th.FG,new Rectangle(statusRow.X+D(3),statusRow.Y+D(10),D(3),statusRow.Height-D(20)),D(2));}
        else if(srh){Gfx.Fill(g,Th.HOVER,statusRow,D(12));}
        Ico.Draw(g,"chart",statusRow.X+D(27),statusRow.Y+statusRow.Height/2f,D(8),StatusOn?Th.FG:Th.SUB,1.6f);
        TextRenderer.DrawText(g,"Status",StatusOn?Th.UiB:Th.Ui,new Rectangle(statusRow.X+D(48),statusRow.Y,statusRow.Width-D(54),statusRow.Height),StatusOn?Th.FG:Th.SUB,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        hot.Add(new Hot(statusRow,"status"));
        // Settings gear row.
        Rectangle setRow=new Rectangle(pad,h-D(56),iw,D(40));
        bool sh=hover=="settings";
        if(sh)Gfx.Fill(g,Th.HOVER,setRow,D(12));
        Gear(g,setRow.X+D(26),setRow.Y+setRow.Height/2f,D(8),Th.SUB);
        TextRenderer.DrawText(g,"Тохиргоо",Th.Ui,new Rectangle(setRow.X+D(48),setRow.Y,setRow.Width-D(54),setRow.Height),Th.SUB,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        hot.Add(new Hot(setRow,"settings"));
    }
    protected override void OnMouseMove(MouseEventArgs e){
        string id=HitId(hot,e.Location);
        // State and cursor change, and the control repaints, only when the id under the pointer
        // changes, not on every move.
        if(id!=hover){hover=id;Cursor=id!=null?Cursors.Hand:Cursors.Default;Invalidate();}
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e){hover=null;Invalidate();base.OnMouseLeave(e);}
    protected override void OnMouseClick(MouseEventArgs e){string id=HitId(hot,e.Location);if(id!=null&&Command!=null)Command(id);base.OnMouseClick(e);}
    /// <summary>
    /// One standard wheel notch (Delta 120) moves 60 pixels at a Gfx.Scale of 1; rolling up gives a
    /// positive Delta and lowers the offset. Out-of-range values are clamped at the next paint.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e){scroll-=(int)(e.Delta*0.5f*Gfx.Scale);Invalidate();base.OnMouseWheel(e);}
}

/// <summary>
/// A header strip with a sidebar toggle, the active chat title and a status chip, using the same
/// hit-list and Command scheme as Sidebar.
/// </summary>
class TopBar:Surface{
    public string Title="Шинэ чат";
    public string Status="Модель сонгоогүй";
    public int Dot;
    public event Action<string> Command;
    string hover;
    List<Hot> hot=new List<Hot>();
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;Gfx.Smooth(g);
        g.Clear(Th.BG);
        hot.Clear();
        // Sidebar-toggle button at left, vertically centred.
        Rectangle tog=new Rectangle(D(12),(Height-D(40))/2,D(40),D(40));
        if(hover=="toggle")Gfx.Fill(g,Th.HOVER,tog,D(11));
        float cx=tog.X+tog.Width/2f,cy=tog.Y+tog.Height/2f,l=D(8),gap=D(5);
        // Three strokes form the icon, with the middle one ending at 0.4 of the half-length so it
        // is shorter.
        using(Pen p=new Pen(Th.SUB,1.8f)){p.StartCap=LineCap.Round;p.EndCap=LineCap.Round;g.DrawLine(p,cx-l,cy-gap,cx+l,cy-gap);g.DrawLine(p,cx-l,cy,cx+l*0.4f,cy);g.DrawLine(p,cx-l,cy+gap,cx+l,cy+gap);}
        hot.Add(new Hot(tog,"toggle"));
        // Pill status chip (glow on hover); dot + status text.
        int mw=Math.Min(Width/2,Gfx.Width(Status,Th.Small)+D(48));
        Rectangle pill=new Rectangle(Width-D(20)-mw,(Height-D(34))/2,mw,D(34));
        bool mh=hover=="model";
        if(mh)Gfx.Glow(g,pill,D(17),Th.FG,4,22);
        Gfx.Fill(g,mh?Th.HOVER:Th.BG,pill,D(17));
        Gfx.Stroke(g,mh?Th.DIV:Th.LINE,pill,D(17),1f);
        Color cdot=Dot==2?Th.OK:Dot==1?Th.WARN:Dot==3?Th.ERR:Th.OFF;
        Gfx.Dot(g,pill.X+D(19),pill.Y+pill.Height/2f,D(4),cdot,Dot==2);
        TextRenderer.DrawText(g,Status,Th.Small,new Rectangle(pill.X+D(30),pill.Y,pill.Width-D(38),pill.Height),Th.SUB,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        hot.Add(new Hot(pill,"model"));
        // Active-chat title beside the toggle, cut before left edge of the chip.
        int tx=D(64),tw=Math.Max(0,pill.X-tx-D(16));
        TextRenderer.DrawText(g,Title,Th.UiB,new Rectangle(tx,0,tw,Height),Th.FG,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        using(Pen line=new Pen(Th.DIV,2f))g.DrawLine(line,0,Height-1,Width,Height-1);
    }
    protected override void OnMouseMove(MouseEventArgs e){
        string id=HitId(hot,e.Location);
        if(id!=hover){hover=id;Cursor=id!=null?Cursors.Hand:Cursors.Default;Invalidate();}
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e){hover=null;Invalidate();base.OnMouseLeave(e);}
    /// <summary>
    /// Clicks outside every hit rectangle, or with no subscriber, raise nothing.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e){string id=HitId(hot,e.Location);if(id!=null&&Command!=null)Command(id);base.OnMouseClick(e);}
}
