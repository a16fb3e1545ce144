namespace CyvaNex
{
//##################################################################################################
using CyvaNex.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

// =================================================================================================
// ENTITY TEMPLATE
// =================================================================================================
/// <summary>
/// Represents an entity template.
/// </summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public sealed class DXEntityTemplate : ICloneable
{
	// ENUM -----------------------------------------------------------------------------------------
	/// <summary>
	/// Represents the drawing layer for the entity template.
	/// </summary>
	public enum TypeOfDrawingLayer
	{
		/// <summary>
		/// Standard object drawing layer: objects are drawn in the same layer, sorted on the Y value.
		/// </summary>
		Object = 0,
		/// <summary>
		/// Isometric drawing layer with objects sorted on the Z value.
		/// </summary>
		IsometricBottom = 1,
		/// <summary>
		/// Isometric drawing layer with objects sorted on the Y value.
		/// </summary>
		IsometricMiddle = 2,
		/// <summary>
		/// Isometric drawing layer with objects sorted on the Z value.
		/// </summary>
		IsometricTop = 3
	}
	public enum TypeOfPerspective { Isometric = 0, Free2D = 1 }
	
	// STATIC ------------------------------------------------------
	/// <summary>
	/// Static. Gets or sets the default value of the template
	/// </summary>
	public static DXEntityTemplate Default = new DXEntityTemplate("(Default)");
	
	/// <summary>
	/// Creates a new template based on given project element.
	/// </summary>
	public static DXEntityTemplate CreateFromProjectElement(DXProjectElement element)
	{
		// The parameterless constructor already sets ID, defaults and an empty component
		// configuration map, so AddComponent below can rely on that map existing.
		DXEntityTemplate template = new DXEntityTemplate();
		template.Name = element.Name;
		template.ClassType = typeof(DXEntity);
		template.Entity = new DXEntity();
		// The entity must point back to this template before components are added, since
		// AddComponent goes through the template's Entity property.
		template.Entity.Template = template;
		template.Category = element.Category;
		// Only images and clips get a component; any other element type yields a template with no
		// components.
		if (element is DXProjectImage)
			((template.AddComponent(new DXComponentImage()).TemplateConfiguration as DXComponentImage.TTemplateConfiguration).IDImage) = element.ID;
		else if (element is DXProjectClip)
			((template.AddComponent(new DXComponentClip()).TemplateConfiguration as DXComponentClip.TTemplateConfiguration).IDClip) = element.ID;
		return template;
	}

	// IForProjectBrowsable -----------------------------------------------------------------
	[Browsable(false)]
	public ulong? IDCategory { get; set; }
	[Category("Base")]
	[ExcludeFromSerialization]
	public DXProjectCategory Category
	{
		// Resolved on every read through the current project, so the category follows the project
		// that is loaded, not the one present when the ID was set.
		get { if (!IDCategory.HasValue)  return null;  else  return DXProject.Current.CategoryFromID(IDCategory.Value); }
		set { if (value == null)  IDCategory = null;  else  IDCategory = value.ID; }
	}
	[Category("Base")]
	[ReadOnly(true)]			public ulong ID { get; set; }
	[Category("Base")]			public string Name { get; set; }
	[Category("Base")]
	[TypeConverter(typeof(MultilineStringConverter))]
	public string Description { get; set; }
	[Category("Base")]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public DXTemplateConfiguration TemplateConfiguration
	{
		get
		{
			// With no entity or no configuration type, there is no template configuration at all,
			// and null is returned.
			if (Entity == null || Entity.TemplateConfigurationType == null)	return null;
			// Recreated whenever the stored object's type differs from what the entity expects, so
			// changing ClassType silently discards the previous configuration values.
			if (_TemplateConfiguration == null || _TemplateConfiguration.GetType() != Entity.TemplateConfigurationType)  _TemplateConfiguration = (DXTemplateConfiguration)Activator.CreateInstance(Entity.TemplateConfigurationType);
			return _TemplateConfiguration;
		}
		set
		{
			// A value of the wrong type, or null, is replaced by a fresh default instance rather
			// than rejected; the setter never leaves a mismatched object stored.
			if (Entity == null || Entity.TemplateConfigurationType == null)  _TemplateConfiguration = null;  else  if (value == null || value.GetType() != Entity.TemplateConfigurationType)  _TemplateConfiguration = (DXTemplateConfiguration)Activator.CreateInstance(Entity.TemplateConfigurationType); else _TemplateConfiguration = value;
		}
	}
	DXTemplateConfiguration _TemplateConfiguration;
	
	/// <summary>
	/// Gets or sets the type of entity related to this template.
	/// </summary>
	[Category("Base")]
	[TypeConverter(typeof(DXConverter_EntityType))]
	[ExcludeFromSerialization]
	public Type ClassType
	{
		get
		{
			// The type is resolved lazily from the name, which is what survives serialization
			// because ClassType itself is excluded.
			if (_ClassType == null)
			{
				if (_ClassName == null)  return null;
				_ClassType = DXProject.EntityTypeFromString(_ClassName);
			}
			return _ClassType;
		}
		set
		{
			// Keeps ClassName in step so the type can be rebuilt after deserialization.
			if (value == null)  ClassName = null;
			else  ClassName = value.Name;
			_ClassType = value;
		}
	}
	Type _ClassType;
	/// <summary>
	/// Gets or sets the name of class (it is required for casting type after deserialization).
	/// </summary>
	[Category("Base")]
	[Browsable(false)]
	public string ClassName
	{
		get
		{
			return _ClassName;
		}
		set
		{
			// Only a changed name triggers a lookup, so assigning the same name keeps any type set
			// directly through ClassType.
			if (_ClassName != value)
			{
				_ClassName = value;
				_ClassType = DXProject.EntityTypeFromString(_ClassName);
			}
		}
	}
	string _ClassName;

	// DRAWING -----------------------------------------------------
	/// <summary>
	/// Gets and sets the kind of drawing when this template is drawn.
	/// </summary>
	[Category("Drawing")]
	public DXTypeOfEntityVisibility Visibilty { get; set; }
	/// <summary>
	/// Gets or sets a value indicating whether this template is visible on mini-map drawing.
	/// </summary>
	[Category("Drawing")]
	public bool ShowOnMiniMap { get; set; }
	/// <summary>
	/// Gets and sets the kind of optimization to use when drawing.
	/// </summary>
	[Category("Drawing")]
	public DXObject.TOptimization Optimization { get; set; }
	/// <summary>
	/// Gets or sets the mask (factor) to use to determined the visibility of entity.
	/// </summary>
	[Category("Drawing")]
	public int SceneObjectVisibilityRadiusFactor { get; set; }
	/// <summary>
	/// Gets or sets the type of drawing layer for entity instances.
	/// </summary>
	[Category("Drawing")]
	public TypeOfDrawingLayer DrawingLayer { get; set; }
	
	/// <summary>
	/// Gets or sets the type of perspective used for entity instances.
	/// </summary>
	[Category("Drawing")]
	public TypeOfPerspective PerspectiveType { get; set; }

	// ENTITY ------------------------------------------------------
	/// <summary>
	/// Gets or sets the entity for the template.
	/// </summary>
	[Category("Entity")]
	[DisplayName("Default Values")]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public DXEntity Entity
	{
		get
		{
			// Falls back to the base entity type so Entity is never null after this getter runs.
			if (ClassType == null)
				ClassType = typeof(DXEntity);
			// A changed ClassType replaces the entity with an instance of the new type; components
			// are carried over as clones, but other entity values are not.
			if (_Entity == null || _Entity.GetType() != ClassType )
			{
				DXEntity oldEntity = _Entity;
				_Entity = (DXEntity)Activator.CreateInstance(ClassType);
				_Entity.Template = this;
				// Copy old entity component configurations:
				if (oldEntity != null && oldEntity.Components != null)
					foreach (DXComponent com in oldEntity.Components)
						if ( _Entity.GetComponent(com.IDType)  ==  null)
							_Entity.AddComponent((DXComponent)com.Clone(), false);
			}
			return _Entity;
		}
		set
		{
			if (ClassType == null)
				ClassType = typeof(DXEntity);
			if (value == null || value.GetType() != ClassType)
			{
				// A value of the wrong type is not stored; only clones of its components reach the
				// new instance.
				_Entity = (DXEntity)Activator.CreateInstance(ClassType);
				if (value != null && value.Components != null)
					foreach (DXComponent com in value.Components)
						if (_Entity.GetComponent(com.IDType) == null)
							_Entity.AddComponent((DXComponent)com.Clone(),false);
			}
			else
				_Entity = value;
			_Entity.Template = this;
            // Runs after Template is set so default components are added to the entity now owned
            // by this template.
            Entity.AddDefaultComponents();
		}
	}
	DXEntity _Entity;
	/// <summary>
	/// Gets or sets the entity configuration for the template.
	/// </summary>
	[Category("Entity")]
	[DisplayName("Default Configuration")]
	[ExcludeFromSerialization]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public DXEntityConfiguration EntityConfiguration
	{
		get
		{
			if (Entity == null)
				return null;
			return Entity.EntityConfiguration;
		}
		set
		{
			if (Entity == null)
				return;
			Entity.EntityConfiguration = value;
		}
	}
	/// <summary>
	/// Gets or sets a value indicating whether instances of this entity should cache the world position (default = True). Can disable it if it causes problems.
	/// </summary>
	[Category("Entity")]
	public bool CacheWorldPosition { get; set; }
	
	// COMPONENTS --------------------------------------------------
	/// <summary>
	/// Gets the list of all components composing the entity.
	/// </summary>
	[Category("Components")]
	[Browsable(false)]
	public List<DXComponent> Components
	{
		get
		{
			if (Entity == null)  return null;
			return Entity._Components;
		}
	}
	/// <summary>
	/// Gets the dictionary of all configurations of all components.
	/// </summary>
	[Category("Components")]
	[Browsable(false)]
	[ExcludeFromSerialization]
	public Dictionary<int, DXComponentConfiguration> ComponentConfigurations
	{
		get
		{
			if (Components == null)  return null;
			// ToDictionary throws if two components share an IDType.
			return Components.ToDictionary(c => c.IDType, c => c.ComponentConfiguration);
		}
		set
		{
			if (Components == null)  return;
			// Every key must match a component on the entity; an unknown key makes GetComponent
			// return null and the assignment fail.
			foreach (KeyValuePair<int, DXComponentConfiguration> kvPair in value)
				Entity.GetComponent(kvPair.Key).ComponentConfiguration = kvPair.Value;
		}
	}
	/// <summary>
	/// Gets the dictionary of all template configuration of all components.
	/// </summary>
	[Category("Components")]
	[Browsable(false)]
	public Dictionary<int, DXTemplateConfiguration> ComponentTemplateConfigurations { get; set; }
	
	public DXComponent AddComponent(DXComponent com)
	{
		// The first template configuration for a component type is kept; adding another component
		// of the same type does not reset it.
		if (!ComponentTemplateConfigurations.ContainsKey(com.IDType))
			ComponentTemplateConfigurations.Add(com.IDType, (DXTemplateConfiguration)Activator.CreateInstance(com.TemplateConfigurationType));
		Entity.AddComponent(com);
		return com;
	}
	public void RemoveComponent(DXComponent com)
	{
		Entity.RemoveComponent(com);
		// Removes the configuration by type, so it is lost even if another component of that type
		// remains.
		ComponentTemplateConfigurations.Remove(com.IDType);
	}

	// SIZE --------------------------------------------------------
	[Category("Size")]
	public bool ForceAlignToGrid { get; set; }
	[Category("Size")]
	[Browsable(false)]
	public SizeF Size
	{
		get {return _Size;}
		set
		{
			_Size = value;
			// Only an entity that already exists is updated; reading Entity here would create one
			// as a side effect.
			if (_Entity != null)  _Entity.Size = value;
		}
	}
	/// <summary>
	/// Width and Height write to this field directly and do not update the entity's size, unlike
	/// Size.
	/// </summary>
	SizeF _Size = new SizeF(1f, 1f);
	/// <summary>
	/// Gets or sets the width of the graph node.
	/// </summary>
	[Category("Size")]
	public float Width { get {return _Size.Width;}  set {_Size.Width = value;} }
	/// <summary>
	/// Gets or sets the height of the graph node.
	/// </summary>
	[Category("Size")]
	public float Height { get { return _Size.Height; } set { _Size.Height = value; } }
	[Category("Size")]
	public bool KeepAspectRatio { get; set; }

	// CREATION ----------------------------------------------------
	[Category("Creation")]
	public int	MinTimeToDrawInstances {get; set; }
	[Category("Creation")]
	public float	MinDistanceWithOtherEntities {get; set;}
	[Category("Creation")]
	public float	RandomSizeFactor {get; set;}
	[Category("Creation")]
	public float	RandomAngle {get; set;}

	// RESOURCE ----------------------------------------------------
	/// <summary>
	/// Gets the gallery image from the first component which got one.
	/// </summary>
	[Category("Resource")]
	[ExcludeFromSerialization]
	[Browsable(false)]
	public DXImage GalleryImage
	{
		get
		{
			if (Components == null)  return null;
			// The first component with a gallery image wins, so component order decides which
			// image is shown.
			DXComponent com = Components.FirstOrDefault(c => (c.GetGalleryImage() != null));
			if (com == null)  return null;
			return com.GetGalleryImage();
		}
	}
	/// <summary>
	/// Gets the ID of the image used in the entity.
	/// </summary>
	[Category("Resource")]
	[ExcludeFromSerialization]
	[Browsable(false)]
	public ulong? IDImage
	{
		get
		{
			DXComponentImage image = Entity.GetComponent<DXComponentImage>();
			if (image == null)  return null;
			return image.TemplateConfiguration.IDImage;
		}
	}
	/// <summary>
	/// Gets the ID of the clip used in the entity.
	/// </summary>
	[Category("Resource")]
	[ExcludeFromSerialization]
	[Browsable(false)]
	public ulong? IDClip
	{
		get
		{
			DXComponentClip clip = Entity.GetComponent<DXComponentClip>();
			if (clip == null)  return null;
			return clip.TemplateConfiguration.IDClip;
		}
	}

	// PATHFINDING -------------------------------------------------
	/// <summary>
	/// Gets or sets a value indicating if the entity can block cells while it is static (it must be registered).
	/// </summary>
	[Category("Pathfinding")]
	[ExcludeFromSerialization]
	[Browsable(false)]
	public bool		BlockCellsWhenStatic {get {return BlockCellMask != 0;}  set {BlockCellMask = value ? 1u : 0u;}}
	[Category("Pathfinding")]
	public uint BlockCellMask { get; set; }
	[Category("Pathfinding")]
	public DXTypeOfCellAreaMode CellAreaMode { get; set; }

	// PHYSICS -----------------------------------------------------
	[Category("Physics")]
	public DXPhysicalShape PhysicalShape { get; set; }
	[Category("Physics")]
	public DXBodyType PhysicalType { get; set; }
	[Category("Physics")]
	public float PhysicalMass { get; set; }

	// LEVEL Z -----------------------------------------------------
	/// <summary>
	/// Gets or sets the Z level of the entity template.
	/// </summary>
	[Category("Level Z")]
	public DXTypeOfLevelZ	LevelZ { get; set; }
	[Category("Level Z")]
	public int	LevelZ_Offset { get; set; }
	[Category("Level Z")]
	public int	Z_Offset { get; set; }
	
	// MOUSE VISIBILITY --------------------------------------------
	[Category("Mouse Visibility")]
	public DXObject.TPixelVisibilityMode MouseVisibilityMode { get; set; }

	// MANAGER -----------------------------------------------------
	/// <summary>
	/// Gets the class managing components.
	/// </summary>
	[Category("Components")]
	[ExcludeFromSerialization]
	public DXDesignerClass ComponentManager
	{
		get
		{
			DXDesignerClass designerClass = new DXDesignerClass();
			if (Components != null)
				foreach (DXComponent com in Components)
					designerClass.Add(new CustomProperty(com.Name, new DXEditorComponentForEntityTemplate(com), false, true));
			return designerClass;
		}
	}

	// INTERNAL ----------------------------------------------------
	internal List<DXEntity> _Pool = new List<DXEntity>();
	internal DXSimpleLock _LockPool = new DXSimpleLock();
	
	/// <summary>
	/// All templates start from the same defaults; see the named constructor.
	/// </summary>
	public DXEntityTemplate()  :  this("(New Template)") {}
	/// <summary>
	/// Creates a new entity template with given name.
	/// </summary>
	public DXEntityTemplate(string name)
	{
		ID = DXGuid.New();
		Name = name;
		Width = 1f;
		KeepAspectRatio = true;
		// ClassName is set again explicitly so the serialized name is present even if type lookup
		// by name fails.
		ClassType = typeof(DXEntity);
		ClassName = "DXEntity";
		MinDistanceWithOtherEntities = 0.2f;
		ComponentTemplateConfigurations = new Dictionary<int, DXTemplateConfiguration>();
		MinTimeToDrawInstances = 300;
		PerspectiveType = TypeOfPerspective.Isometric;
		PhysicalShape = DXPhysicalShape.None;
		PhysicalType = DXBodyType.None;
		DrawingLayer = TypeOfDrawingLayer.Object;
		PhysicalMass = 1f;
		LevelZ = DXTypeOfLevelZ.Object;
		Visibilty = DXTypeOfEntityVisibility.Always;
		// 1 matches BlockCellsWhenStatic being true; any nonzero mask reads as blocking.
		BlockCellMask = 1;
		SceneObjectVisibilityRadiusFactor = 1;
		Optimization = DXObject.TOptimization.NoRenderNorUpdateSceneObject;
		MouseVisibilityMode = DXObject.TPixelVisibilityMode.PixelImage;
		CacheWorldPosition = true;
		ShowOnMiniMap = true;
	}

	/// <summary>
	/// Gets the template configuration for given component, or null.
	/// </summary>
	public DXTemplateConfiguration GetComponentTemplateConfiguration(DXComponent component)
	{
		if (ComponentTemplateConfigurations.ContainsKey(component.IDType))
			return ComponentTemplateConfigurations[component.IDType];
		return null;
	}
	public DXTemplateConfiguration GetComponentTemplateConfiguration<T>() where T: DXComponent
	{
		int idType = DXComponent.GetIDFromType<T>();
		if (ComponentTemplateConfigurations.ContainsKey(idType))
			return ComponentTemplateConfigurations[idType];
		return null;
	}
	
	/// <summary>
	/// Initializes properties in entity for instances related to this template.
	/// </summary>
	public void InitEntityInstance(DXEntity entity, DXRandom random = null)
	{
		// Configure instance
		entity.Template = this;
		// State
		entity.Size = Size;
		// A pooled entity reuses its state object after resetting it instead of allocating a new
		// one.
		if (entity.SceneObjectState == null)  entity.SceneObjectState = new DXObjectState();  else  entity.SceneObjectState.OnPoolFree();
		if (random == null)  random = DXRandom.Global;
		// Scale is picked half the time from [1/(1+f), 1] and otherwise from [1, 1+f]; with f = 1
		// that is a shrink to between 0.5 and 1 or a growth to between 1 and 2, symmetric in
		// ratio.
		if (RandomSizeFactor != 0)
		{
			// The shrink-or-grow choice always uses the global generator, even when a seeded
			// random is passed in; only the amount comes from the given one.
			if (DXRandom.Global.NextBool())
				entity.Size = DXHelper_Size.Scale(Size, random.NextFloat(1f/(1f+RandomSizeFactor), 1f));
			else
				entity.Size = DXHelper_Size.Scale(Size, random.NextFloat(1f, 1f+RandomSizeFactor));
		}
		if (RandomAngle != 0)
			entity.SceneObjectState.Angle += random.NextFloatSigned() * RandomAngle;
	}
	/// <summary>
	/// Instanciates a new entity based on this template.
	/// </summary>
	public DXEntity CreateInstance(DXRandom random = null)
	{
		// Instances are clones of the template's default entity, so its components and values are
		// copied into each one.
		DXEntity newInstance = (DXEntity)Entity.Clone();
		InitEntityInstance(newInstance, random);
		// Template settings are applied before InitInstance, so the entity's own initialisation
		// sees the final size and angle.
		newInstance.InitInstance();
		return newInstance;
	}

	public object Clone()
	{
		DXEntityTemplate newTemplate = (DXEntityTemplate)SharpSerializer.Clone(this);
		// A serializer clone would copy the ID, so a new one is assigned to keep template IDs
		// unique.
		newTemplate.ID = DXGuid.New();
		return newTemplate;
	}
	public override string ToString()  {return "DXEntityTemplate " + Name;}
}

//##################################################################################################
}
