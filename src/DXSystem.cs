/*
 * Game-wide systems registered in the current game's ordered system list, with hooks for world,
 * update, frame, camera and key events. Loading and disposing change that list under the game's
 * systems write lock and call OnLoad or OnDispose after the lock is released. DXAutoSystem wraps
 * an IDXSystem object and forwards the lifecycle hooks to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CyvaNex
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public abstract class DXSystem : IDisposable
    {
        public static T Get<T>() where T : DXSystem { return DXGame.Current.GetSystem<T>() as T; }

        public static T Load<T>(bool enabled = true) where T : DXSystem
        {
            // Activator.CreateInstance needs T to have a public parameterless constructor; the
            // instance is loaded before it is returned.
            T system = (T)Activator.CreateInstance(typeof(T));

            system.Load(enabled);

            return system;
        }
        public bool Enabled { get; set; }
        protected DXSystem()
        {
            Enabled = true;
        }

        public DXScene Scene 
        {
            get { return DXGame.Current.Scene; }        
        }

        public void Load(bool enabled = true)
        {            
            DXGame.LockSystems.EnterWriteLock();
            DXGame.Current._Systems.Add(this);
            // The list is sorted ascending by Order after each add; List.Sort is not stable, so
            // systems with equal Order may change places.
            DXGame.Current._Systems.Sort((DXSystem a, DXSystem b) => { return a.Order - b.Order; });
            DXGame.LockSystems.ExitWriteLock();
            OnLoad();
            // Set only after OnLoad, so OnLoad sees the constructor default of true.
            Enabled = enabled;

        }

        public static void Dispose<T>() where T : DXSystem
        {
            T system = Get<T>();

            // Does nothing when no system of that type is loaded.
            if (system == null) { return; }

            system.Dispose();
        }

        public void Dispose()
        {                    
            DXGame.LockSystems.EnterWriteLock();
            DXGame.Current._Systems.Remove(this);
            DXGame.LockSystems.ExitWriteLock();
            // Runs after the system has left the list and the lock is released.
            OnDispose();
        }

        public virtual void OnLoad() { }

        public virtual void OnWorldCreated() { }

        public virtual void OnWorldAddedToScene() { }

        public virtual void OnWorldRemovedFromScene() { }

        public virtual void OnStartUpdate() { }

        public virtual void OnFinishUpdate() { }

        public virtual void OnStartFrame() { }

        public virtual void OnFinishFrame() { }

        public virtual void OnDispose() { }

        public virtual void OnSetCamera() { }

        public virtual bool OnKeyUp(DXKeys key) { return false; }

        public virtual int Order { get { return 0; } }
    }

    /// <summary>
    /// Lets an IDXSystem object act as a system by forwarding the lifecycle hooks to it; OnKeyUp
    /// and Order keep the base defaults.
    /// </summary>
    internal class DXAutoSystem : DXSystem
    {
        private IDXSystem _ObjectSystem;

        public DXAutoSystem(IDXSystem objectSystem)
        {
            _ObjectSystem = objectSystem; 
        }

        public override string ToString()
        {            
            return "DXAutoSystem - " + _ObjectSystem.ToString();
        }

        public override void OnDispose()
        {
            _ObjectSystem.System_OnDispose();
        }

        public override void OnLoad()
        {
            _ObjectSystem.System_OnLoad();
        }
        public override void OnStartUpdate()
        {
            _ObjectSystem.System_OnStartUpdate();
        }
        public override void OnFinishUpdate()
        {
            _ObjectSystem.System_OnFinishUpdate();
        }
        public override void OnStartFrame()
        {
            _ObjectSystem.System_OnStartFrame();
        }
        public override void OnFinishFrame()
        {
            _ObjectSystem.System_OnFinishFrame();
        }
        public override void OnSetCamera()
        {
            _ObjectSystem.System_OnSetCamera();
        }

        public override void OnWorldCreated()
        {
            _ObjectSystem.System_OnWorldCreated();
        }
        public override void OnWorldAddedToScene()
        {
            _ObjectSystem.System_OnWorldAddedToScene();
        }
        public override void OnWorldRemovedFromScene()
        {
            _ObjectSystem.System_OnWorldRemovedFromScene();
        }
    }
}
