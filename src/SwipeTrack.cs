/*
 * Tracks one pointer for a leftward swipe. Start records the origin, Move cancels on drift, and
 * End reports whether the swipe succeeded.
 */
namespace Player.Windows.Probe;
internal sealed class SwipeTrack { int? owner; double startX, startY, distance;
 /// <summary>
 /// A start within 48 px of the right edge needs only 48 px of travel. For example, with width 800
 /// a start at x=760 needs 48 px.
 /// </summary>
 public void Start(int id,double x,double y,double width){ owner=id; startX=x; startY=y; distance=x>=width-48?48:96;}
 public void Cancel()=>owner=null;
 /// <summary>
 /// Cancels on more than 14 px to the right, or on vertical drift over 14 px that exceeds 0.55 of
 /// the leftward travel.
 /// </summary>
 public void Move(int id,double x,double y){ if(owner!=id)return; var d=startX-x; var vertical=Math.Abs(startY-y); if(d<-14||vertical>14&&vertical>Math.Max(d,0)*.55)Cancel(); }
 /// <summary>
 /// Vertical offset must stay within 0.35 of the leftward travel. The owner is always cleared.
 /// </summary>
 public bool End(int id,double x,double y){ Move(id,x,y); bool ok=owner==id&&startX-x>=distance&&Math.Abs(y-startY)<=(startX-x)*.35; Cancel(); return ok; }
}
