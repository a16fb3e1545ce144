/*
 * Wraps bodies of a native physics engine, each reached through an IntPtr handle and the
 * DXPhysicsNative calls. Bodies are built only by the static Create, CreateCircle and
 * CreateRectangle methods. These hold the DXPhysicWorld.Sync lock, add the body to
 * DXPhysicWorld.Bodies and store a GCHandle to the body as native user data. They also copy the
 * collision masks from an owning DXEntity. After each physics step, OnNewPositionComputed moves
 * the newest native position into the entity and keeps the previous one, and InterpolatedPosition
 * blends between those two by game time. Dispose unlinks the entity, removes the body from the
 * world list, frees the GCHandle and the native body, and zeroes the handles of its sensors.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CyvaNex
{
    /// <summary>
    /// Holds the values passed to Body_AddSensor together with the native handle it returns. Once
    /// the owning body is disposed, that handle reads as zero.
    /// </summary>
    public class DXPhysicSensor
    {

        public IntPtr Handle { get; set; }
        public DXPhysicalShape PhysicalShape { get; set; }

        public float Width { get; set; }
        public float Height { get; set; }
        public uint CategoryMask { get; set; }
        public uint CollisionMask { get; set; }

        public DXPhysicSensor()
        {
           
        }
    }


    public class DXPhysicBody : IDisposable
    {
        /// <summary>
        /// Created on the first CreateSensor call and keyed by native handle. If the native side
        /// returned a handle already present, Dictionary.Add would throw.
        /// </summary>
        Dictionary<IntPtr, DXPhysicSensor> _DicSensors = null;

        /// <summary>
        /// The shape is passed to the native call as a byte, and this body's Handle must already
        /// exist.
        /// </summary>
        public DXPhysicSensor CreateSensor(DXPhysicalShape shape, float width, float height, uint categoryMask, uint collisionMask)
        {
            if (_DicSensors == null)
            {
                _DicSensors = new Dictionary<IntPtr, DXPhysicSensor>();
            }

            DXPhysicSensor s = new DXPhysicSensor();

            s.PhysicalShape = shape;
            s.Width = width;
            s.Height = height;
            s.CategoryMask = categoryMask;
            s.CollisionMask = collisionMask;

            s.Handle = DXPhysicsNative.Body_AddSensor(this.Handle, (byte)(shape), width, height, categoryMask, collisionMask);
            _DicSensors.Add(s.Handle, s);
            return s;
        }

        public PointF LastPositionComputed { get; set; }
        public PointF PositionComputed { get; set; }

        public PointF InterpolatedPosition
        {
            get
            {

                // Equal world timestamps leave no time span to blend across, so the newest
                // position is returned.
                if (DXPhysicWorld.TimeBodyPosition == DXPhysicWorld.TimeLastBodyPosition)
                {
                    return PositionComputed;
                }

                if (LastPositionComputed == PositionComputed)
                {
                    return PositionComputed;
                }

                // t is the game time, less the fixed constant, measured from the time of the
                // previous body position. alpha is t scaled by the world factor and clamped below.
                // For example, alpha -0.2 returns LastPositionComputed, 1.3 returns
                // PositionComputed, and 0.5 passes 0.5 to the interpolator.
                double t = (DXGame.Current.GameTime - 83.33333333333333) - DXPhysicWorld.TimeLastBodyPosition;

                float alpha = (float)(t * DXPhysicWorld.FactorTimeForInterpolation);

                if (alpha <= 0)
                {
                    return LastPositionComputed;
                }
                else
                {
                    if (alpha >= 1)
                    {
                        return PositionComputed;
                    }
                    else
                    {
                        return DXHelper_Interpolator.Interpolate(LastPositionComputed, PositionComputed, alpha);
                    }
                }

            }
        }

        /// <summary>
        /// Setting both endpoints to the current native position keeps the first interpolated frame
        /// from jumping.
        /// </summary>
        public void InitInterpolation()
        {
            LastPositionComputed = this.PhysicPosition;
            PositionComputed = this.PhysicPosition;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void OnNewPositionComputed()
        {
            // In the designer, a scene object that is being edited keeps its position. That
            // position is pushed into the native body instead of the physics result being read
            // back.
            if (DXProject.IsInDesigner && GameEntity != null)
            {
                if (GameEntity.SceneObject != null)
                {
                    if (GameEntity.SceneObject.IsBeingEdited)
                    {
                        this.GameEntity.LastPosition = this.GameEntity.Position;
                        this.PhysicPosition = this.GameEntity.Position;
                        return;
                    }
                }
            }

            // Only dynamic bodies copy physics results back to the entity. The update is skipped
            // when the entity's current and last positions both already equal the native position.
            if (this.GameEntity.PhysicalType == DXBodyType.Dynamic)
            {
                if (this.GameEntity.Position == this.PhysicPosition && this.GameEntity.LastPosition == this.PhysicPosition)
                {
                    return;
                }
                // The order matters: the entity's old position and the previous computed position
                // are saved before PositionComputed reads the new native value. This way
                // interpolation spans the last two steps.
                this.GameEntity.LastPosition = this.GameEntity.Position;
                Velocity = PhysicVelocity;
                LastPositionComputed = PositionComputed;
                PositionComputed = this.PhysicPosition;
                this.GameEntity.Position = this.PositionComputed;
            }
        }


        public DXPhysicalShape Shape { get; private set; }
        public IntPtr Handle { get; set; }

        public PointF Velocity { get; set; }

        /// <summary>
        /// These properties call the native engine on every access and cache nothing, so they need
        /// a live Handle.
        /// </summary>
        public PointF PhysicPosition
        {
            get { return DXPhysicsNative.Body_GetPosition(Handle); }
            set { DXPhysicsNative.Body_SetPosition(this.Handle, value.X, value.Y); }
        }

        public PointF PhysicVelocity
        {
            get { return DXPhysicsNative.Body_GetVelocity(Handle); }
            set { DXPhysicsNative.Body_SetVelocity(this.Handle, value.X, value.Y); }
        }
        public PointF PhysicForce
        {
            get { return DXPhysicsNative.Body_GetForce(Handle); }
            set { DXPhysicsNative.Body_SetForce(this.Handle, value.X, value.Y); }
        }

        public float PhysicMass
        {
            get { return DXPhysicsNative.Body_GetMass(Handle); }
            set { DXPhysicsNative.Body_SetMass(this.Handle, value); }
        }
        public DXBodyType BodyType
        {
            get { return DXPhysicsNative.Body_GetType(Handle); }
            set { DXPhysicsNative.Body_SetType(Handle, value); }
        }
        public SizeF PhysicSize
        {
            get { return DXPhysicsNative.Body_GetSize(Handle); }
            set { DXPhysicsNative.Body_SetSize(this.Handle, value.Width, value.Height); }
        }

        /// <summary>
        /// The getter resolves the GCHandle stored in the native body back to its object. With a
        /// zero Handle the setter does nothing. Setting null first clears the native pointer and
        /// then frees the old GCHandle. A non-null value gets a new normal GCHandle, which keeps it
        /// alive until cleared.
        /// </summary>
        private object PrivateUserData
        {
            get { return System.Runtime.InteropServices.GCHandle.FromIntPtr(DXPhysicsNative.Body_GetUserData(Handle)).Target; }
            set
            {
                if (this.Handle == IntPtr.Zero) { return; }
                if (value == null)
                {
                    IntPtr old = DXPhysicsNative.Body_GetUserData(this.Handle);
                    DXPhysicsNative.Body_SetUserData(this.Handle, IntPtr.Zero);
                    if (old != IntPtr.Zero) { System.Runtime.InteropServices.GCHandle.FromIntPtr(old).Free(); }
                }
                else
                {
                    System.Runtime.InteropServices.GCHandle h = System.Runtime.InteropServices.GCHandle.Alloc(value);
                    h.Target = value;
                    DXPhysicsNative.Body_SetUserData(this.Handle, System.Runtime.InteropServices.GCHandle.ToIntPtr(h));
                }
            }
        }

        /// <summary>
        /// Managed-only user data, separate from the native pointer, which always refers to the
        /// body itself.
        /// </summary>
        public object UserData { get; set; }

        public uint CategoryMask { get { return DXPhysicsNative.Body_GetCategoryMask(Handle); } set { DXPhysicsNative.Body_SetCategoryMask(this.Handle, value); } }
        public uint CollisionMask { get { return DXPhysicsNative.Body_GetCollisionMask(Handle); } set { DXPhysicsNative.Body_SetCollisionMask(this.Handle, value); } }

        /// <summary>
        /// Both constructors append the body to the world list and remember its index as a starting
        /// point for the search in Dispose.
        /// </summary>
        private DXPhysicBody()
        {
            DXPhysicWorld.Bodies.Add(this);
            _Index = DXPhysicWorld.Bodies.Count - 1;
        }
        private DXPhysicBody(DXEntity entity)
        {
            this.GameEntity = entity;
            DXPhysicWorld.Bodies.Add(this);
            _Index = DXPhysicWorld.Bodies.Count - 1;
        }

        public void ApplyImpulseAtWorldPoint(PointF impulse, PointF worldPoint)
        {
            DXPhysicsNative.Body_ApplyImpulseAtWorldPoint(this.Handle, impulse.X, impulse.Y, worldPoint.X, worldPoint.Y);
        }
        public void ApplyForceAtWorldPoint(PointF Force, PointF worldPoint)
        {
            DXPhysicsNative.Body_ApplyForceAtWorldPoint(this.Handle, Force.X, Force.Y, worldPoint.X, worldPoint.Y);
        }

        /// <summary>
        /// Creates a body with no shape. Handle must be assigned before PrivateUserData, BodyType
        /// and the masks are set, because each of those goes through native calls. When userData is
        /// a DXEntity, its masks are copied and callback type 1 is enabled if that entity asks for
        /// collision callbacks. BodyCreated is called last.
        /// </summary>
        public static DXPhysicBody Create(float mass, PointF position, float radius, DXBodyType bodyType, object userData)
        {
            lock (DXPhysicWorld.Sync)
            {
                DXPhysicBody body = null;
                if (userData is DXEntity)
                {
                    body = new DXPhysicBody(userData as DXEntity);
                }
                else
                {
                    body = new DXPhysicBody();
                }

                body.PositionComputed = position;
                body.LastPositionComputed = position;
                body.Shape = DXPhysicalShape.None;
                body.Handle = DXPhysicsNative.Body_Create(DXPhysicWorld.Handle, mass, position.X, position.Y, radius);

                body.PrivateUserData = body;

                body.BodyType = bodyType;
                body.InitInterpolation();
                body.UserData = userData;
                if (body.UserData is DXEntity)
                {
                    body.CategoryMask = (body.UserData as DXEntity).BodyCategoryMask;
                    body.CollisionMask = (body.UserData as DXEntity).BodyCollisionMask;
                    if ((body.UserData as DXEntity).BodyCollisionCallbackActive)
                    {
                        DXPhysicsNative.Body_SetCollisionCallbackType(body.Handle, 1);
                    }
                }

                if (body.GameEntity != null)
                {
                    body.GameEntity.BodyCreated();
                }

                return body; ;

            }
        }
        /// <summary>
        /// Follows the same steps as Create but builds a native circle of the given radius.
        /// </summary>
        public static DXPhysicBody CreateCircle(float mass, PointF position, float radius, DXBodyType bodyType, object userData)
        {
            lock (DXPhysicWorld.Sync)
            {
                DXPhysicBody body = null;
                if (userData is DXEntity)
                {
                    body = new DXPhysicBody(userData as DXEntity);
                }
                else
                {
                    body = new DXPhysicBody();
                }

                body.PositionComputed = position;
                body.LastPositionComputed = position;


                body.Shape = DXPhysicalShape.Circle;
                body.Handle = DXPhysicsNative.Body_CreateCircle(DXPhysicWorld.Handle, mass, position.X, position.Y, radius);

                body.PrivateUserData = body;

                body.BodyType = bodyType;
                body.InitInterpolation();
                body.UserData = userData;
                if (body.UserData is DXEntity)
                {
                    body.CategoryMask = (body.UserData as DXEntity).BodyCategoryMask;
                    body.CollisionMask = (body.UserData as DXEntity).BodyCollisionMask;
                    if ((body.UserData as DXEntity).BodyCollisionCallbackActive)
                    {
                        DXPhysicsNative.Body_SetCollisionCallbackType(body.Handle, 1);
                    }
                }

                if (body.GameEntity != null)
                {
                    body.GameEntity.BodyCreated();
                }

                return body; ;

            }
        }
        /// <summary>
        /// The rectangle is placed by its center. For example, area (0,0,100,40) gives center
        /// (50,20) and a native size of 100 by 40. The computed positions are set directly to that
        /// center. BodyCreated is called inside the DXEntity branch.
        /// </summary>
        public static DXPhysicBody CreateRectangle(float mass, RectangleF area, DXBodyType bodyType, object userData = null)
        {
            lock (DXPhysicWorld.Sync)
            {

                DXPhysicBody body = null;
                if (userData is DXEntity)
                {
                    body = new DXPhysicBody(userData as DXEntity);
                }
                else
                {
                    body = new DXPhysicBody();
                }

                PointF center = DXHelper_Rectangle.GetCenter(area);

                body.PositionComputed = center;
                body.LastPositionComputed = center;

                body.Shape = DXPhysicalShape.Rectangle;
                PointF p = center;
                body.Handle = DXPhysicsNative.Body_CreateRectangle(DXPhysicWorld.Handle, mass, p.X, p.Y, area.Width, area.Height);


                body.PrivateUserData = body;
                body.BodyType = bodyType;
                body.UserData = userData;
                if (body.UserData is DXEntity)
                {
                    body.CategoryMask = (body.UserData as DXEntity).BodyCategoryMask;
                    body.CollisionMask = (body.UserData as DXEntity).BodyCollisionMask;
                    if ((body.UserData as DXEntity).BodyCollisionCallbackActive)
                    {
                        DXPhysicsNative.Body_SetCollisionCallbackType(body.Handle, 1);
                    }
                    body.GameEntity.BodyCreated();
                }



                return body; ;

            }
        }
        bool _Disposing;
        public void Dispose()
        {
            // The guard makes repeated calls, including ones made while disposal is still running,
            // return at once.
            if (_Disposing) { return; }
            _Disposing = true;
            if (this.GameEntity != null)
            {
                this.GameEntity.Body = null;
            }
            // Bodies are only appended, so removals of earlier bodies can only shift this one to a
            // lower index. The search therefore starts at the remembered index and goes down. For
            // example, a body stored at index 5 with two earlier bodies removed is found at index
            // 3.
            for (int i = Math.Min(DXPhysicWorld.Bodies.Count - 1, _Index); i >= 0; i--)
            {
                if (DXPhysicWorld.Bodies[i] == this)
                {
                    DXPhysicWorld.Bodies.RemoveAt(i);
                    break;
                }
            }
            this.GameEntity = null;
            UserData = null;
            // This must run before the native body is freed, because the setter reads the native
            // user data through Handle.
            this.PrivateUserData = null;
            if (Handle != IntPtr.Zero)
            {
                DXPhysicsNative.Body_Dispose(this.Handle);
                Handle = IntPtr.Zero;
            }

            // Sensor objects still held elsewhere are left with a zero Handle, and the dictionary
            // is dropped.
            if (_DicSensors != null)
            {
                foreach (DXPhysicSensor s in _DicSensors.Values)
                {
                    s.Handle = IntPtr.Zero;
                }
                _DicSensors = null;
            }
        }


        public DXEntity GameEntity { get; set; }

        /// <summary>
        /// Shared 64 by 64 placeholder images in half-transparent red, one a rectangle and one a
        /// circle, created once when the type is initialized.
        /// </summary>
        public static DXImage BMPDummyAreaRectangle = DXHelper_Image.RectBitmap(new Size(64, 64), Color.FromArgb(128, Color.Red));
        public static DXImage BMPDummyAreaCircle = DXHelper_Image.ShapeBitmap(DXHelper_Image.TypeOfShape.Circle, new Size(64, 64), DXHelper_Image.TypeOfFill.Solid, Color.FromArgb(128, Color.Red), Color.Red, DXHelper_Image.TypeOfBorder.None, Color.White, Color.White);
        private int _Index;

    }
}
