/*
 * Drives SwipeTrack through Start, Move and End per pointer id, checking when End reports a
 * leftward swipe and that End or Cancel always clears the track.
 */
namespace Player.Windows.Probe.Tests;
public class SwipeTrackTests {
 /// <summary>
 /// Starting at 960 of 1000, a 48-unit pull left suffices. Starting at 500, 48 units fail and 96
 /// pass.
 /// </summary>
 [Fact] public void TheDistanceDependsOnTheStartPosition(){
  var swipe=new SwipeTrack();
  swipe.Start(1,960,100,1000);Assert.True(swipe.End(1,912,100));
  swipe.Start(1,960,100,1000);Assert.False(swipe.End(1,913,100));
  swipe.Start(1,500,100,1000);Assert.False(swipe.End(1,452,100));
  swipe.Start(1,500,100,1000);Assert.True(swipe.End(1,404,100));
 }
 [Fact] public void DriftRightOrSidewaysDropsTheSwipe(){
  var swipe=new SwipeTrack();
  // A 15-unit drift right or a 20-unit drift sideways drops the swipe, but 15 sideways during a
  // leftward move keeps it.
  swipe.Start(1,500,100,1000);swipe.Move(1,515,100);Assert.False(swipe.End(1,300,100));
  swipe.Start(1,500,100,1000);swipe.Move(1,490,120);Assert.False(swipe.End(1,300,100));
  swipe.Start(1,500,100,1000);swipe.Move(1,460,115);Assert.True(swipe.End(1,300,100));
  // Moves from another pointer id are ignored.
  swipe.Start(1,500,100,1000);swipe.Move(2,515,300);Assert.True(swipe.End(1,300,100));
 }
 [Fact] public void TheSlopeIsLimited(){
  var swipe=new SwipeTrack();
  // Moving 100 left with 35 down passes, while 36 down fails.
  swipe.Start(1,500,100,1000);Assert.True(swipe.End(1,400,135));
  swipe.Start(1,500,100,1000);Assert.False(swipe.End(1,400,136));
 }
 [Fact] public void ATrackIsAlwaysCleared(){
  var swipe=new SwipeTrack();
  swipe.Start(1,500,100,1000);Assert.True(swipe.End(1,300,100));Assert.False(swipe.End(1,200,100));
  swipe.Start(1,500,100,1000);Assert.False(swipe.End(1,480,100));Assert.False(swipe.End(1,300,100));
  swipe.Start(1,500,100,1000);swipe.Cancel();Assert.False(swipe.End(1,300,100));
  // End with a foreign id fails but still clears the track.
  swipe.Start(1,500,100,1000);Assert.False(swipe.End(2,300,100));Assert.False(swipe.End(1,300,100));
 }
}
