using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CyvaNex;
using Xunit;

namespace CyvaNex.Tests
{
    /// <summary>
    /// Job 16 (physics) through DXPhysicWorld and DXPhysicBody over the native stand-in
    /// (stubs/DXPhysicsNative). Bodies are queued and created as DXEntity.CreateBody does (its own
    /// path needs the entity in a scene, i.e. a platform). The physics thread is not started: each
    /// UpdateDefaultTime call is one 1/12 s update, as that thread makes them.
    /// </summary>
    public class PhysicsJobTests : IDisposable
    {
        class Ball : DXEntity
        {
            public bool Callbacks, Accept = true;
            public List<string> Log;
            public override bool BodyCollisionCallbackActive => Callbacks;
            protected override bool OnCollisionWith(DXEntity entity) { Log.Add(Name + " hits " + entity.Name); return Accept; }
            protected override void OnSeparationWith(DXEntity entity) { Log.Add(Name + " leaves " + entity.Name); }
        }

        readonly List<string> _Log = new List<string>();

        public PhysicsJobTests()
        {
            new IdleGame();
            if (!DXPhysicWorld.Initialized)
                DXPhysicWorld.Init();
        }

        public void Dispose() { DXPhysicWorld.Clear(); }

        Ball Make(string name, DXBodyType type, DXPhysicalShape shape, RectangleF area, bool callbacks = false)
        {
            var e = new Ball { Name = name, Log = _Log, Callbacks = callbacks, Area = area, Template = new DXEntityTemplate(name) { PhysicalType = type, PhysicalShape = shape } };
            // What DXEntity.CreateBody queues for the physics thread.
            DXPhysicWorld.Invoke(() => e.Body = shape == DXPhysicalShape.Rectangle
                ? DXPhysicBody.CreateRectangle(e.Template.PhysicalMass, e.Area, e.PhysicalType, e)
                : DXPhysicBody.CreateCircle(e.Template.PhysicalMass, e.Position, e.Size.Width / 2, e.PhysicalType, e));
            return e;
        }

        static RectangleF Circle(float x, float y) => new RectangleF(x - 0.5f, y - 0.5f, 1, 1);

        static void Steps(int n)
        {
            for (int i = 0; i < n; i++)
                DXPhysicWorld.UpdateDefaultTime();
        }

        // Job 16
        [Fact]
        public void TwoBodiesCollideAndSeparate_TheCallbacksFire_AndARayThroughAWallIsNotFree()
        {
            var a = Make("a", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(2, 5), true);
            var b = Make("b", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(4, 5), true);
            var wall = Make("wall", DXBodyType.Static, DXPhysicalShape.Rectangle, new RectangleF(8, 2, 1, 6));
            Assert.Null(a.Body);
            Steps(1);
            Assert.NotNull(a.Body);

            a.Body.PhysicVelocity = new PointF(6, 0);
            Steps(6);
            Assert.Equal(new[] { "a hits b", "b hits a" }, _Log.OrderBy(s => s));
            Assert.True(b.Position.X > 4.2f, "b is pushed and the entity follows its body");
            Assert.InRange(b.Position.X - a.Position.X, 0.95f, 1.05f);

            Assert.False(DXPhysicWorld.IsFreePath(new PointF(5, 3), new PointF(12, 3), 7));
            Assert.Same(wall, DXPhysicWorld.GetEntityInPath(new PointF(5, 3), new PointF(12, 3), 7));
            Assert.True(DXPhysicWorld.IsFreePath(new PointF(5, 1), new PointF(12, 1), 7));

            _Log.Clear();
            a.Body.PhysicVelocity = new PointF(-6, 0);
            b.Body.PhysicVelocity = PointF.Empty;
            Steps(3);
            Assert.Equal(new[] { "a leaves b", "b leaves a" }, _Log.OrderBy(s => s));
            Assert.True(b.Position.X - a.Position.X > 1.2f);
        }

        [Fact]
        public void Collisions_AskOnlyEntitiesWithCallbacks_ARefusedContactPassesThrough_SeparationTellsBoth_WallsBlockUnreported()
        {
            var a = Make("a", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(2, 5), true);
            var b = Make("b", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(4, 5));
            Make("wall", DXBodyType.Static, DXPhysicalShape.Rectangle, new RectangleF(9, 2, 1, 6));
            a.Accept = false;
            Steps(1);
            a.Body.PhysicVelocity = new PointF(6, 0);

            Steps(20);
            Assert.Equal(new[] { "a hits b", "a leaves b", "b leaves a" }, _Log);
            Assert.Equal(new PointF(4, 5), b.Position);
            Assert.InRange(a.Position.X, 8.4f, 8.5f);
            Assert.Equal(0, a.Body.PhysicVelocity.X, 3);
        }

        [Fact]
        public void Queries_FindBodiesByAreaRadiusAndNearest_WithinTheMask_RaysHaveThickness_AndSkipTheCallersOwnBody()
        {
            var p = Make("p", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(2, 2));
            var q = Make("q", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(5, 2));
            var wall = Make("wall", DXBodyType.Static, DXPhysicalShape.Rectangle, new RectangleF(8, 0, 1, 4));
            Steps(1);

            Assert.Equal(new[] { p }, DXPhysicWorld.EntitiesAt<Ball>(new RectangleF(1, 1, 1.2f, 1.2f), 7, null));
            Assert.Equal(new[] { "p", "q", "wall" }, DXPhysicWorld.EntitiesAt<Ball>(new RectangleF(0, 0, 10, 10), 7, null).Select(e => e.Name).OrderBy(s => s));
            Assert.Empty(DXPhysicWorld.EntitiesAt<Ball>(new RectangleF(0, 0, 10, 10), 8, null));
            Assert.Equal(new DXEntity[] { q }, DXPhysicWorld.EntitiesAt(new PointF(4, 2), 1, 7, (List<DXEntity>)null));
            Assert.Equal(2, DXPhysicWorld.FastEntitiesAt(new PointF(3.5f, 2), 1.6f, 7).Count);
            Assert.Empty(DXPhysicWorld.FastEntitiesAt(new PointF(3.5f, 2), 1.4f, 7));
            Assert.Same(q, DXPhysicWorld.GetNearestEntity(new PointF(6.2f, 2), 10, 7));
            Assert.Null(DXPhysicWorld.GetNearestEntity(new PointF(6.2f, 2), 10, 8));

            Assert.True(DXPhysicWorld.IsFreePath(new PointF(6, 5), new PointF(11, 5), 0, 7));
            Assert.False(DXPhysicWorld.IsFreePath(new PointF(6, 5), new PointF(11, 5), 1.2f, 7));
            Assert.Same(wall, DXPhysicWorld.GetEntityInPath(new PointF(6, 5), new PointF(11, 5), 1.2f, 7));
            Assert.True(p.IsFreePhysicPath(new PointF(2, 8), 7));
            Assert.False(p.IsFreePhysicPath(new PointF(7, 2), 7));
            Assert.False(p.CanSeePhysicallyAt(new PointF(7, 2), 7));
        }

        [Fact]
        public void SensorsFollowTheirEntityAndOnlyReportOverlaps_DeletedBodiesLeaveTheWorldAtTheNextUpdate()
        {
            var s = Make("s", DXBodyType.Sensor, DXPhysicalShape.Circle, Circle(5, 5), true);
            var d = Make("d", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(2, 5));
            Steps(1);
            d.Body.PhysicVelocity = new PointF(6, 0);
            Steps(12);
            Assert.Equal(new[] { "d leaves s", "s hits d", "s leaves d" }, _Log.OrderBy(x => x));
            Assert.True(d.Position.X > 7.5f, "a sensor does not block");

            s.Position = new PointF(20, 20);
            Steps(1);
            Assert.Equal(new PointF(20, 20), s.Body.PhysicPosition);
            Assert.Equal(new DXEntity[] { s }, DXPhysicWorld.EntitiesAt(new PointF(20, 20), 1, 7, (List<DXEntity>)null));

            var body = d.Body;
            d.DeleteBodySafe();
            Assert.Null(d.Body);
            Assert.Contains(body, DXPhysicWorld.Bodies);
            Steps(1);
            Assert.DoesNotContain(body, DXPhysicWorld.Bodies);
            Assert.Equal(IntPtr.Zero, body.Handle);
            Assert.Null(DXPhysicWorld.GetNearestEntity(d.Position, 5, 7));

            DXPhysicWorld.Clear();
            Assert.Empty(DXPhysicWorld.Bodies);
            Assert.Null(s.Body);
            Assert.Empty(DXPhysicWorld.EntitiesAt(new PointF(20, 20), 1, 7, (List<DXEntity>)null));
        }
    }
}
