using System.Collections.Generic;
using I76.Formats.Shell;
using Godot;

namespace I76.Game.Shell;
public abstract class ShellScreen
{
public Shell Shell{get;set;}
protected ShellFrame Frame=>Shell.Frame;
public abstract void Tick();
public virtual bool EscapeOpensOptions=>true;
public virtual void Enter(){}
public virtual IReadOnlyList<PadRegion> PadRegions=>System.Array.Empty<PadRegion>();
public virtual bool TextEditing=>false;
public virtual void StopEditing(){}
public virtual bool OwnsPad=>false;
public virtual bool HoverShows=>false;
public virtual void Leave(){}
public virtual bool TransparentFrame=>false;
public virtual bool SwitchesLook=>false;
public virtual void LookChanged(){}
public virtual bool[] FrameKeep=>null;
public virtual void Repaint(){}
}

public sealed class SpriteWidget
{
readonly SpriteBank _bank; readonly int _normal;
public SpriteWidget(int id,int x,int y,SpriteBank bank,int sprite,SpriteWidget banner=null)
{Id=id;X=x;Y=y;_bank=bank;_normal=sprite;Hot=sprite-1;Banner=banner;}
public int Id{get;}
public int X{get;}
public int Y{get;}
public int Width=>_bank[_normal]?.Width??0;
public int Height=>_bank[_normal]?.Height??0;
/// <summary>The hot sprite: by default the one just before the normal sprite.</summary>
public int Hot{get;init;}
/// <summary>The mouse is over it: drawn hot, answers clicks (SPRITENODE.cpp:699,818).</summary>
public bool Lit{get;set;}
/// <summary>Take the button label from the nitro bank rather than the player bank.</summary>
public bool NitroBank{get;init;}
(ImpactLabels.Spec Art,bool Inverted)? LabelOf(int sprite)=>NitroBank?ImpactLabels.OfNitro(sprite):ImpactLabels.Of(sprite);
/// <summary>The selection box: drawn hot while set.</summary>
public bool Selected{get;set;}
/// <summary>The "selected" banner this toggle shows when lit (the twin pair at 101/102).</summary>
public SpriteWidget Banner{get;}
/// <summary>Overstrike its Impact label with a slanted bar, when it calls a flag (505261).</summary>
public bool Struck{get;init;}
/// <summary>Text shown on the banner in place of its sprite when lit.</summary>
public string Caption{get;init;}
/// <summary>The stock bitmap font the label is in when there is no shader to draw with.</summary>
public ShellFont CaptionFont{get;init;}
/// <summary>Overpaint its Impact label with literal text (the dealer buttons)
/// rather than the baked word (the file menu).</summary>
public string Text{get;init;}
/// <summary>
/// Strict bounds on both sides: the outer pixel row and column never hit, so a 10-wide button at
/// X=0 answers only x 1 through 8.
/// </summary>
public bool Hit(Vector2I m)=>X<m.X&&m.X<X+Width-1&&Y<m.Y&&m.Y<Y+Height-1;
public void Draw(ShellFrame f,ImpactLayer impact=null)
{
bool hot=Lit||Selected;
f.Restore(X,Y,Width,Height);
f.Blit(_bank[hot?Hot:_normal],X,Y);
if(Struck&&LabelOf(hot?Hot:_normal) is var r&&r.HasValue)
{
Color ink=r.Value.Inverted?Colors.White:Color.Color8(109,109,109);
// A slanted strike across the letters: a stock ShellNodeSprite has no word to
// read a label from, so the mark goes into the sprite's own opaque ink.
var sh=_bank[hot?Hot:_normal];
// Brightness as the sum of the three palette channels of pixel x, from 0 up to 765 for full white.
int Sum(int x){int q=sh.Pixels[x]*3;return f.Palette[q]+f.Palette[q+1]+f.Palette[q+2];}
if(sh!=null)
{
// Despite the name this holds the brightest opaque pixel, the reference for the ink cut below.
int darkest=0;
for(int i=0;i<sh.Pixels.Length;i++)
if(sh.Opaque[i])darkest=System.Math.Max(darkest,Sum(i));
// The bar spans the ink at three quarters of the brightest or brighter;
// dimmer opaque pixels are shadow and left out.
int x0=sh.Width,x1=-1,y0=sh.Height,y1=-1;
for(int y=0;y<sh.Height;y++)for(int x=0;x<sh.Width;x++)
{int i=y*sh.Width+x;if(!sh.Opaque[i])continue;if(Sum(i)<darkest*3/4)continue;
 x0=System.Math.Min(x0,x);x1=System.Math.Max(x1,x);y0=System.Math.Min(y0,y);y1=System.Math.Max(y1,y);}
// x1 stays -1 when no pixel passes, so nothing is drawn on an empty or fully transparent sprite.
if(x1>=x0)
{
// The bar runs one pixel past the ink on each side and falls two rows from left to right across
// the ink's middle row.
int cy=(y0+y1)/2,a=x0-1,b=x1+1,dir=1;
byte ix=f.Nearest(r.Value.Inverted?Colors.White:ink);
// Max(1,b-a) keeps the slope finite when the span collapses to one column.
for(int x=a;x<=b;x++)f.Fill(X+x,Y+cy+dir-(int)System.MathF.Round(2f*dir*(x-a)/System.Math.Max(1,b-a)),1,2,ix);
}
}
// The strike goes on the layer too, so it shows whichever way the label is drawn.
if(impact!=null)impact.Put(X,Y,Width,Height,r.Value.Art with{Strike=true},r.Value.Inverted?Colors.White:ink);
}
else if(Text!=null&&LabelOf(hot?Hot:_normal) is var t&&t.HasValue&&impact!=null)
{
impact.Put(X,Y,Width,Height,t.Value.Art with{Text=Text},
t.Value.Inverted?Colors.White:Color.Color8(109,109,109));
}
else impact?.Show(X,Y,Width,Height,hot?Hot:_normal,NitroBank);
// The banner only ever lights or clears; a widget without one is done here.
if(Banner==null)return;
f.Restore(Banner.X,Banner.Y,Banner.Width,Banner.Height);
// A selected toggle keeps its banner hidden; only hover without selection shows it.
if(Lit&&!Selected)
{
            string cap=Caption;
            if(cap!=null)
{
// Text through the layer when it can draw, else the bitmap font, else the banner's own sprite.
if(impact!=null&&impact.Available)
{
    impact.Put(Banner.X,Banner.Y,Banner.Width,Banner.Height,
        new(cap,12f,1f,0f,14.123f,0f,null,18f,false,true,7171437),
        Colors.White);

}

else if(CaptionFont is {} cf)
{
    // Every glyph colour maps to white except index 0 and the font key, which map to 255 and stay
    // transparent.
    byte[] w=new byte[256];System.Array.Fill(w,f.Nearest(Colors.White));
    w[0]=255;w[cf.Key&255]=255;
    // The x is the banner's centre and the text starts with "~", so the leading mark sets how the
    // font places the line.
    f.Text(cf,Banner.X+Banner.Width/2,Banner.Y+(Banner.Height-cf.Height)/2,"~"+cap,w);
}
}
else {f.Blit(Banner._bank[Banner._normal],Banner.X,Banner.Y);
if(impact!=null)impact.Show(Banner.X,Banner.Y,Banner.Width,Banner.Height,Banner._normal,
Banner.NitroBank);}
}
else impact?.Hide(Banner.X,Banner.Y);
}
/// <summary>
/// Clears the button and its banner both from the frame and from the label layer.
/// </summary>
public void Erase(ShellFrame f,ImpactLayer impact=null)
{
f.Restore(X,Y,Width,Height);
impact?.Hide(X,Y);
if(Banner!=null){f.Restore(Banner.X,Banner.Y,Banner.Width,Banner.Height);impact?.Hide(Banner.X,Banner.Y);}
}
}
