/*
 * Tests that run real games through LoopJobTests.Run: Run builds a 16-cell level, adds Ball
 * entities whose templates give them physical bodies, then tries one step predicate per frame
 * until all pass or 600 frames elapse. Ball records collision and separation callbacks in a static
 * Log and applies a pending Push as its body's velocity on the physics thread. The constructor and
 * Dispose reset the static state each test touches: Ball.Log, the physics clock and the physics
 * world. Steps capture entities and query results into locals, and the asserts check them once the
 * game has stopped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using CyvaNex;
using Xunit;

namespace CyvaNex.Tests
{
    /// <summary>
    /// Job 16 (physics) in games run through the real loop of the desktop platform stand-in, over the
    /// native stand-in (stubs/DXPhysicsNative): the entities' templates make them physical, and the
    /// engine's physics thread creates and steps their bodies.
    /// </summary>
    public class PhysicsJobTests : IDisposable
    {
        /// <summary>An entity class given to code-made templates; the game drives its body by Push.</summary>
        class Ball : DXEntity
        {
            /// <summary>
            /// Static, so every Ball in a test appends to one shared list; the order across two
            /// balls is not fixed, which is why the tests sort entries before comparing.
            /// </summary>
            public static readonly List<string> Log = new List<string>();
            /// <summary>
            /// Callbacks drives BodyCollisionCallbackActive; Accept is the answer OnCollisionWith
            /// returns, and false lets the contact pass through, as the second test shows.
            /// </summary>
            public bool Callbacks, Accept = true;
            /// <summary>
            /// Nullable so a push is applied exactly once: OnStartUpdatePhysics copies it to the
            /// body's velocity and clears it.
            /// </summary>
            public PointF? Push;
            public override bool BodyCollisionCallbackActive => Callbacks;
            protected override bool OnCollisionWith(DXEntity entity) { Log.Add(Name + " hits " + entity.Name); return Accept; }
            protected override void OnSeparationWith(DXEntity entity) { Log.Add(Name + " leaves " + entity.Name); }
            // On the physics thread, before each step.
            protected override void OnStartUpdatePhysics() { if (Push != null) { Body.PhysicVelocity = Push.Value; Push = null; } }
        }

        /// <summary>
        /// xUnit makes a new instance for every test, so this runs before each one.
        /// </summary>
        public PhysicsJobTests()
        {
            Ball.Log.Clear();
            DXPhysicWorld.LastTimeUpdatePhysics = 0; // static: a game's physics clock starts from its own GameTime
        }

        /// <summary>
        /// Clears the physics world after each test so bodies from one game don't remain in the
        /// next.
        /// </summary>
        public void Dispose() { DXPhysicWorld.Clear(); }

        /// <summary>
        /// Runs a game on a 16-cell level to which load adds entities; each frame tries the current step
        /// until it returns true, and the game stops after the last one (or after 600 frames).
        /// </summary>
        static void Run(Action<DXLevel> load, params Func<bool>[] steps)
        {
            // The working directory is switched to a temp folder, created if missing, and restored
            // in the finally block even when the game throws.
            var cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cyvanex-physics-tests")).FullName;
            // Captured by the per-frame lambda; it indexes the step still being tried.
            int step = 0;
            try
            {
                LoopJobTests.Run(600, g =>
                {
                    new DXProject();
                    var level = new DXProjectLevel { NCells = 16 };
                    load(level);
                    g.Scene.AddObject(level.CreateSceneObject());
                }, (g, n) =>
                {
                    // At most one step advances per frame, so a step's effects, such as a push,
                    // reach the engine before the next step is tested; four steps need at least
                    // four frames.
                    if (step < steps.Length && steps[step]())
                        step++;
                    // Once the last step has passed, the platform is told to stop at frame n + 1,
                    // ending the run.
                    if (step == steps.Length)
                        ((DXPlatform_Desktop)g.Platform).StopAfterFrames = n + 1;
                });
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            // If 600 frames ran out first, step is below steps.Length and the test fails here.
            Assert.Equal(steps.Length, step);
        }

        /// <summary>
        /// Lets a step read "condition &amp;&amp; Do(...)": the action runs only once the condition
        /// holds, and the step then counts as passed.
        /// </summary>
        static bool Do(Action a) { a(); return true; }

        static Ball Add(DXLevel level, string name, DXBodyType type, DXPhysicalShape shape, RectangleF area, bool callbacks = false)
        {
            // ClassType makes CreateEntity build a Ball, so the cast holds; Name is set on the
            // entity because the log lines use it.
            var e = (Ball)level.CreateEntity(new DXEntityTemplate(name) { ClassType = typeof(Ball), PhysicalType = type, PhysicalShape = shape }, area);
            e.Name = name;
            e.Callbacks = callbacks;
            return e;
        }

        /// <summary>
        /// A 1×1 area centred on (x, y): Circle(2, 5) gives (1.5, 4.5, 1, 1).
        /// </summary>
        static RectangleF Circle(float x, float y) => new RectangleF(x - 0.5f, y - 0.5f, 1, 1);

        // Job 16
        [Fact]
        public void TheEnginesThreadMakesAndStepsTheBodies_BallsCollideAndSeparate_TheCallbacksFire_ARayThroughAWallIsNotFree()
        {
            Ball a = null, b = null, wall = null;
            var free = new List<bool>();
            DXEntity hit = null;
            // Wait for a's body and push it right into b; after both hits, run the ray queries and
            // push a back; wait for both separations; then wait until b's drawn position has
            // moved.
            Run(level =>
            {
                a = Add(level, "a", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(2, 5), true);
                b = Add(level, "b", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(4, 5), true);
                wall = Add(level, "wall", DXBodyType.Static, DXPhysicalShape.Rectangle, new RectangleF(8, 2, 1, 6));
            },
            () => a.Body != null && Do(() => a.Push = new PointF(6, 0)),
            () => Ball.Log.Count == 2 && Do(() =>
            {
                // The ray along y=3 crosses the wall (x 8–9, y 2–8), so it is not free and
                // GetEntityInPath returns the wall; along y=1 it passes below the wall.
                free.Add(DXPhysicWorld.IsFreePath(new PointF(5, 3), new PointF(12, 3), 7));
                hit = DXPhysicWorld.GetEntityInPath(new PointF(5, 3), new PointF(12, 3), 7);
                free.Add(DXPhysicWorld.IsFreePath(new PointF(5, 1), new PointF(12, 1), 7));
                free.Add(DXPhysicWorld.IsFreePath(new PointF(5, 1), new PointF(12, 1), 1.2f, 7)); // a thick ray beside the wall
                a.Push = new PointF(-6, 0);
            }),
            () => Ball.Log.Count == 4,
            () => b.Body.InterpolatedPosition.X > 4.1f); // a drawn (visible) entity trails its body by a step

            // The two hits are reported in no fixed order, so they are sorted.
            Assert.Equal(new[] { "a hits b", "b hits a" }, Ball.Log.Take(2).OrderBy(s => s));
            Assert.Equal(new[] { "a leaves b", "b leaves a" }, Ball.Log.Skip(2).OrderBy(s => s));
            Assert.True(b.Position.X > 4.1f, "b is pushed and the entity follows its body");
            // Centres more than 1 apart means the two unit circles no longer overlap.
            Assert.True(b.Position.X - a.Position.X > 1f);
            Assert.Equal(new[] { false, true, false }, free);
            Assert.Same(wall, hit);
        }

        [Fact]
        public void OnlyEntitiesWithCallbacksAreAsked_ARefusedContactPassesThrough_SeparationTellsBoth_AWallStopsABall()
        {
            Ball a = null, b = null;
            Run(level =>
            {
                a = Add(level, "a", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(2, 5), true);
                // a refuses the contact, and b has no callbacks, so only a's hit is logged while
                // separation still reaches both.
                a.Accept = false;
                b = Add(level, "b", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(4, 5));
                Add(level, "wall", DXBodyType.Static, DXPhysicalShape.Rectangle, new RectangleF(9, 2, 1, 6));
            },
            () => a.Body != null && Do(() => a.Push = new PointF(6, 0)),
            () => a.Body.InterpolatedPosition.X > 8.4f && Math.Abs(a.Body.PhysicVelocity.X) < 0.001f);

            Assert.Equal(new[] { "a hits b", "a leaves b", "b leaves a" }, Ball.Log);
            // b never moves because the refused contact let a pass through it.
            Assert.Equal(new PointF(4, 5), b.Position);
            // The wall's face is at x=9, so a's centre stops one radius short, near 8.5.
            Assert.InRange(a.Position.X, 8.4f, 8.5f);
        }

        [Fact]
        public void SensorsFollowTheirEntityAndOnlyReportOverlaps_DeletedBodiesLeaveTheWorldAtTheNextUpdate()
        {
            Ball s = null, d = null;
            DXPhysicBody body = null;
            Run(level =>
            {
                s = Add(level, "s", DXBodyType.Sensor, DXPhysicalShape.Circle, Circle(5, 5), true);
                d = Add(level, "d", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(2, 5));
            },
            () => d.Body != null && Do(() => d.Push = new PointF(6, 0)),
            () => d.Position.X > 7.5f && Do(() =>
            {
                // Moving the sensor entity moves its body, as the PhysicPosition assert checks.
                s.Position = new PointF(12, 12);
                body = d.Body;
                // The next step waits until the saved body's Handle is zero, meaning the world
                // dropped it at its next update.
                d.DeleteBodySafe();
            }),
            () => body.Handle == IntPtr.Zero);

            // d has no callbacks, yet it still gets a separation entry; the sensor logs its
            // overlap with d.
            Assert.Equal(new[] { "d leaves s", "s hits d", "s leaves d" }, Ball.Log.OrderBy(x => x));
            Assert.Equal(new PointF(12, 12), s.Body.PhysicPosition);
            Assert.Equal(new DXEntity[] { s }, DXPhysicWorld.EntitiesAt(new PointF(12, 12), 1, 7, (List<DXEntity>)null));
            Assert.DoesNotContain(body, DXPhysicWorld.Bodies);
            // d's body is gone and s is about 8.3 away, so no entity lies within 5.
            Assert.Null(DXPhysicWorld.GetNearestEntity(d.Position, 5, 7));
        }

        // Jobs 12 and 15: the collision queries of the world grid over the entities of a running game.
        [Fact]
        public void Queries_FindBodiesByAreaRadiusAndNearest_RaysSkipTheCallersOwnBody_CollisionQueriesAnswerForCirclesAndRectangles()
        {
            Ball p = null, q = null, wall = null, crate = null, box = null;
            Run(level =>
            {
                p = Add(level, "p", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(2, 2));
                q = Add(level, "q", DXBodyType.Dynamic, DXPhysicalShape.Circle, Circle(5, 2));
                wall = Add(level, "wall", DXBodyType.Static, DXPhysicalShape.Rectangle, new RectangleF(8, 0, 1, 4));
                crate = Add(level, "crate", DXBodyType.Static, DXPhysicalShape.Rectangle, new RectangleF(12, 10, 2, 2));
                box = Add(level, "box", DXBodyType.Static, DXPhysicalShape.Rectangle, new RectangleF(10.5f, 1, 1, 1));
            },
            () => new[] { p, q, wall, crate, box }.All(e => e.Body != null));

            // The area (1, 1) to (2.2, 2.2) overlaps only p, which spans 1.5–2.5.
            Assert.Equal(new[] { p }, DXPhysicWorld.EntitiesAt<Ball>(new RectangleF(1, 1, 1.2f, 1.2f), 7, null));
            // This excludes crate (x 12–14) and box (x 10.5–11.5), which lie outside x 0–10.
            Assert.Equal(new[] { "p", "q", "wall" }, DXPhysicWorld.EntitiesAt<Ball>(new RectangleF(0, 0, 10, 10), 7, null).Select(e => e.Name).OrderBy(s => s));
            Assert.Equal(new DXEntity[] { q }, DXPhysicWorld.EntitiesAt(new PointF(4, 2), 1, 7, (List<DXEntity>)null));
            // Both balls are 1.5 from (3.5, 2), which is inside radius 1.6.
            Assert.Equal(2, DXPhysicWorld.FastEntitiesAt(new PointF(3.5f, 2), 1.6f, 7).Count);
            Assert.Same(q, DXPhysicWorld.GetNearestEntity(new PointF(6.2f, 2), 10, 7));
            Assert.True(p.IsFreePhysicPath(new PointF(2, 8), 7));
            // The line from p to (7, 2) passes through q at x=5.
            Assert.False(p.CanSeePhysicallyAt(new PointF(7, 2), 7));

            // A given position is the entity's centre; touching is no collision.
            Assert.Equal(new DXEntity[] { q }, DXWorldGrid.GetObjectsCollidingWith(p, new PointF(4.2f, 2)));
            // Placed at (4, 2), p's edge at 4.5 only touches q's edge.
            Assert.False(DXWorldGrid.IsAnyObjectCollidingWith(p, new PointF(4, 2)));
            // q at x=7.7 reaches 8.2, past the wall's face at 8.
            Assert.Same(wall, DXWorldGrid.NearestObjectCollidingWith(q, new PointF(7.7f, 3.5f)));
            Assert.Equal(new DXEntity[] { q }, DXWorldGrid.GetObjectsCollidingWith(wall, new PointF(5.8f, 2)));
            // Centred at (9.5, 4.5), the crate spans x 8.5–10.5 and y 3.5–5.5, overlapping the
            // wall's corner.
            Assert.True(DXWorldGrid.IsAnyObjectCollidingWith(crate, new PointF(9.5f, 4.5f)));
            Assert.False(DXWorldGrid.IsAnyObjectCollidingWith(crate));
            // The gap from q's edge at 5.5 to the wall at 8 is 2.5.
            Assert.True(q.IsNearTo(wall, 2.6f));
            Assert.True(wall.IsNearTo(new PointF(10, 2), 1.1f));
            // Near is the gap between the edges, whichever asks: 1.5 from the tall wall to the box beside it, 2 between the balls.
            Assert.True(wall.IsNearTo(box, 1.6f));
            Assert.True(box.IsNearTo(wall, 1.6f));
            // p and q are 3 apart centre to centre, so their edges are 2 apart: within 2.1 but not
            // within 1.9.
            Assert.True(p.IsNearTo(q, 2.1f));
            Assert.False(q.IsNearTo(p, 1.9f));
            // p's edge at 2.5 is 0.5 from (3, 2).
            Assert.True(p.IsNearTo(new PointF(3, 2), 0.6f));
        }
    }
}
