/*
 * Base type for pluggable components that attach to an entity, expose designer-visible metadata
 * and receive scene lifecycle callbacks. Attaching through the Entity setter fires the attach hook
 * at once. When the entity is already in a scene, registration with the game waits until the start
 * of the next frame, and detaching mirrors this. A subclass may declare nested configuration
 * classes, which are found by reflection once per type and cached in static dictionaries keyed by
 * IDType. Per-instance configuration objects are created lazily from those types, and the template
 * configuration is fetched from the entity's template on first read.
 */
using CyvaNex.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace CyvaNex
{
    
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public abstract class DXComponent : DXInputReceiver, ICloneable
    {
        /// <summary>
        /// Hashes only the simple type name, without the namespace; gives the same value as IDType
        /// on an instance of T.
        /// </summary>
        public static int GetIDFromType<T>()
        {
            return DXHelper_HashCode.From(typeof(T).Name);
        }        
        
        public static int GetIDFromType(Type type)
        {
            return DXHelper_HashCode.From(type.Name);
        }

        [Category("Base")]
        [ReadOnly(true)]
        [Browsable(false)]
        public virtual int IDType
        {
            // Computed from the runtime type on every read, so a subclass gets its own ID; it also
            // keys the static configuration-type caches.
            get { return DXComponent.GetIDFromType(GetType()); }
        }
        [Category("Base")]
        [ReadOnly(true)]
        [Browsable(true)]
        public virtual string Name
        {
            get { return GetType().Name; }
        }
        [Category("Base")]
        [ReadOnly(true)]
        [Browsable(true)]
        public virtual string Description
        {
            // Empty by default; subclasses override it to describe themselves in the designer.
            get { return ""; }
        }
        [Category("Base")]
        [ReadOnly(true)]
        [Browsable(false)]
        public virtual DXTypeOfComponentAvailability Availability
        {
            get { return DXTypeOfComponentAvailability.Always; }
        }

        /// <summary>
        /// Nested configuration type per IDType, shared by all instances; a null entry records that
        /// a type declares none, so reflection is not repeated.
        /// </summary>
        static private Dictionary<int, Type> _DicConfigurationTypes = new Dictionary<int, Type>();

        /// <summary>
        /// Holds either an instance assigned through the setter or one created lazily by the
        /// getter.
        /// </summary>
        private DXComponentConfiguration _ComponentConfiguration;

        [Category("Base")]
        [DisplayName("Configuration")]
        [DesignerExclusive]
        [Browsable(true)]
        public DXComponentConfiguration ComponentConfiguration
        { 
            get 
            {
                // Returns null for components with no nested configuration class. If the stored
                // object is missing or of a type other than the discovered one, a fresh default
                // instance replaces it, so a value of another type assigned through the setter is
                // dropped on the next read.
                Type type = ConfigurationType;
                if (type == null)
                {
                    return null;
                }
                else
                {
                    if (_ComponentConfiguration == null || _ComponentConfiguration.GetType() != type)
                    {
                        _ComponentConfiguration = (DXComponentConfiguration)Activator.CreateInstance(type);
                    }
                    return _ComponentConfiguration;
                }
            }
            set
            {
                _ComponentConfiguration = value;
            }
        }


        [ExcludeFromSerialization]
        [Browsable(false)]
        public Type ConfigurationType
        {
            get
            {
                // The lookup result depends only on the type, so the entry always holds the same
                // value whichever caller writes it.
                if (!_DicConfigurationTypes.ContainsKey(IDType))
                {
                    lock (_DicConfigurationTypes)
                    {
                        // GetNestedTypes without flags lists public nested types only; if several
                        // derive from DXComponentConfiguration, whichever reflection lists first
                        // is used.
                        Type[] types = GetType().GetNestedTypes();
                        Type typeBase = typeof(DXComponentConfiguration);
                        Type type = types.Where(t => t.IsSubclassOf(typeBase)).FirstOrDefault();
                        _DicConfigurationTypes[IDType] = type;
                    }
                }
                return _DicConfigurationTypes[IDType];
            }
        }

        /// <summary>
        /// Same per-type cache for template configuration types; entries are never null because of
        /// the fallback below.
        /// </summary>
        static private Dictionary<int, Type> _DicTemplateConfigurationTypes = new Dictionary<int, Type>();

        [ExcludeFromSerialization]
        public virtual int Order { get { return 0; } }

        [ExcludeFromSerialization]
        [Browsable(false)]
        public Type TemplateConfigurationType
        {
            get
            {
                if (!_DicTemplateConfigurationTypes.ContainsKey(IDType))
                {
                    Type[] types = GetType().GetNestedTypes();
                    Type typeBase = typeof(DXTemplateConfiguration);

                    Type type = types.Where(t => t.IsSubclassOf(typeBase)).FirstOrDefault();

                    // With no nested subclass the plain DXTemplateConfiguration type is used, so
                    // every component has some template configuration type.
                    if (type == null)
                    {
                        type = typeof(DXTemplateConfiguration);
                    }

                    _DicTemplateConfigurationTypes[IDType] = type;
                }
                return _DicTemplateConfigurationTypes[IDType];
            }
        }

        private DXTemplateConfiguration _TemplateConfiguartion;

        [ExcludeFromSerialization]
        [Browsable(false)]
        public DXTemplateConfiguration TemplateConfiguration
        { 
            get 
            {
                // Cached after the first successful lookup; while the entity has no template it
                // returns null and tries again on the next read. Needs an attached entity.
                if (_TemplateConfiguartion == null)
                {
                    if (_Entity.Template == null)
                    {
                        return null;
                    }
                    _TemplateConfiguartion = Entity.Template.GetComponentTemplateConfiguration(this);
                }
                return _TemplateConfiguartion;
            }
        }

        /// <summary>
        /// Stores the given object as the cached template configuration, bypassing the lookup
        /// through the entity's template.
        /// </summary>
        public void SetTemplateConfiguration(DXTemplateConfiguration tc)
        {
            _TemplateConfiguartion = tc;
        }


        private DXEntity _Entity;

        [ExcludeFromSerialization]
        [Browsable(false)]
        public DXEntity Entity
        {
            get { return _Entity; }
            internal set
            {                
                // Assigning the same entity again does nothing, so the attach hooks run once per
                // attachment.
                if (_Entity == value)
                {
                    return;
                }
                
                if (value == null)
                {
                    // Detach hooks run immediately while Entity still points at the old entity,
                    // because EntityDetached uses it to unregister events. Scene removal waits
                    // until the next frame start, and the field is cleared there only if the
                    // component has not been attached to another entity in the meantime.
                    if (_Entity.InScene)
                    {
                        EntityDetached();   
                        DXEntity detached = _Entity;
                        DXGame.Current.InvokeOnStartFrame(() =>
                        {
                            SceneChanged(null);
                            if (_Entity == detached)
                            {
                                _Entity = null;
                            }
                        });
                    }
                    else
                    {
                        // Outside a scene there is no game registration to undo, so the reference
                        // is cleared at once.
                        EntityDetached();
                        _Entity = null;
                    }
                }
                else
                {
                    // The field is set before OnEntityAttached so overrides can use Entity; scene
                    // registration waits until the next frame start and reads Entity at that time.
                    _Entity = value;
                    EntityAttached();

                    if (_Entity.InScene)
                    {
                        DXGame.Current.InvokeOnStartFrame(() =>                    
                        {
                            SceneChanged(Entity.SceneObject.Scene);
                        });                        
                    }  
                }                
            }
        }

        private void EntityAttached()
        {
            OnEntityAttached();
        }

        private void EntityDetached()
        {                        
            // Unhooks this component's handlers from the entity before the subclass hook runs.
            Entity.RemoveComponentEvents(this);
            OnEntityDetached();
        }

        protected virtual void OnEntityAttached() { }

        protected virtual void OnEntityDetached() { }

        protected internal virtual void OnInitInstance() { }

        protected internal virtual void OnInitFromPool() { }

        protected internal virtual void OnCreateSceneObject(DXObjectState state) { }

        protected internal virtual void OnSceneAdded() { }

        protected internal virtual void OnSceneRemoved() { }

        protected internal virtual void OnReset() { }

        protected internal virtual void OnConfigurationChanged() { }

        /// <summary>
        /// Runs from the deferred frame-start actions: a scene registers the component in the
        /// game's component list and calls OnSceneAdded, and null removes it and calls
        /// OnSceneRemoved.
        /// </summary>
        internal void SceneChanged(DXScene scene)
        {
            if (scene != null)
            {
                DXGame.Current.AddComponentToList(this);
                OnSceneAdded();
            }
            else
            {
                DXGame.Current.RemoveComponentFromList(this);
                OnSceneRemoved();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public bool IsIAFrameModule(int iteration) { return Entity.IsIAFrameModule(iteration); }

        

        /// <summary>
        /// True once every iteration render passes, with the phase taken from the entity's hash so
        /// entities spread over different frames; for iteration 4 and HashCode 10, 10 % 4 = 2, so
        /// it is true on render iterations 2, 6, 10 and so on.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public bool IsDrawingFrameModule(int iteration) { return DXScene.Current.Render_Iteration % iteration == (Entity.HashCode % iteration); }

        public object Clone()
        {
            // Deep copy by a SharpSerializer round trip, so the copy holds what that serializer
            // writes and reads back.
            return SharpSerializer.Clone(this) as DXComponent;
        }

        public override string ToString()
        {
            // For example "DXComponentImage - (No attached to Entity)" when detached; otherwise
            // the type name followed by the template name, or by the entity's own text if it has
            // no template.
            if (Entity == null)
            {
                return GetType().Name + " - (No attached to Entity)";
            }
            else
            {
                if (Entity.Template != null)
                {
                    return GetType().Name + " - " + Entity.TemplateName;
                }
                else
                {
                    return GetType().Name + " - " + Entity.ToString();
                }
            } 
        }

        protected internal virtual void OnMessage(DXMessage message) { }

        public virtual void SendMessage(DXMessage message)
        {
            // Hands the message to the entity rather than to this component; needs an attached
            // entity.
            Entity.NotifyMessage(message);
        }

        public virtual DXImage GetGalleryImage()
        {
            return null;
        }
    }
}
