/*
 * Base for project scene objects that keep editor-visible settings and build runtime DXObjects
 * through CreateDXObject. Links are stored as IDs only. The project is resolved from IDProject on
 * each access, and parent and children are found by searching the objects of whichever clip the
 * project reports as holding this object. Clone makes a shallow copy under a fresh ID.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using CyvaNex.Serialization;

namespace CyvaNex
{
	public abstract class DXProjectObject : ICloneable
	{
		public abstract DXObject CreateDXObject(DXProjectClip clip, int time);

		#region [.properties.]
		#region [.independent.]
		/// <summary>
		/// Proyecto en el que está inscrito este objeto.
		/// </summary>
		[Browsable(false)]
		public ulong IDProject { get; set; }

		[Browsable(false)]
		[ExcludeFromSerialization]
		public DXProject Project
		{
			get => DXProject.FromID(IDProject);
			set => IDProject = value.ID;
		}

		[Browsable(false)]
		public DXProjectObject Parent
		{
			// Returns null when there is no parent ID, when no clip holds this object, or when no
			// object in that clip carries the parent ID.
			get
			{
				if (IDParent == null)
					return null;
				DXProjectClip clip = Project.ClipFromObject(this);
				if (clip == null)
					return null;
				return clip.Objects.Values.FirstOrDefault(o => o.ID == IDParent);
			}
			set
			{
				if (value == null)
					IDParent = null;
				else
					IDParent = value.ID;
			}
		}

		[Browsable(false)]
		public IEnumerable<DXProjectObject> Children
		{
			get
			{
				var clip = Project.ClipFromObject(this);
				if (clip == null)
					return new List<DXProjectObject>();
				// Lazy query: the filter runs each time the result is enumerated, so it reflects
				// later changes to the clip.
				return clip.Objects.Values.Where(o => o.IDParent == this.ID);
			}
		}
		#endregion

		/// <summary>
		/// Identificador único de este objeto.
		/// </summary>
		[Category("Base Parameters")]
		[ReadOnly(true)]
		public ulong ID { get; set; }

		/// <summary>
		/// Identificador del objeto contenedor.
		/// </summary>
		[ReadOnly(true)]
		[Category("Base Parameters")]
		public ulong? IDParent { get; set; }

		[Category("Mouse")]
		public DXObject.TPixelVisibilityMode? PixelVisibilityMode { get; set; }

		[Category("Mouse")]
		public bool OpaqueToMouse { get; set; }

		/// <summary>
		/// Este objeto es la cámara de su escena.
		/// </summary>
		[Category("Base Parameters")]
		public bool IsCamera { get; set; }

		[Category("Base Parameters")]
		public string Name { get; set; }

		[Category("Base Parameters")]
		public int PositionZ { get; set; }

		[Category("Base Parameters")]
		public bool OnlyVisibleInDesigner { get; set; }

		[Category("Trayectory")]
		public DXClip.TypeOfTrayectory Trayectory { get; set; }

		[Category("Trayectory")]
		public bool AutoRotateWithTrayectory { get; set; }

		[Category("Trayectory")]
		public float InitialAngleOrientation { get; set; }
		#endregion

		public override string ToString() => Name;

		public DXProjectObject()
		{
			ID = DXGuid.New();
			// Name defaults to the decimal text of the new ID, so a fresh object always has a
			// non-empty name.
			Name = ID.ToString();
			Trayectory = DXClip.TypeOfTrayectory.Straight;
			AutoRotateWithTrayectory = false;
			InitialAngleOrientation = 0F;
			IsCamera = false;
		}

		/// <summary>
		/// Casting the 64-bit ID to int in the default unchecked context keeps the low 32 bits, so
		/// IDs 5 and 0x100000005 hash alike.
		/// </summary>
		public override int GetHashCode() => (int)ID;
		public object Clone()
		{
			// Shallow copy: Name, IDParent and reference-typed members match the source. Only ID
			// is replaced, so Name still shows the source's ID text.
			var p = (DXProjectObject)MemberwiseClone();
			p.ID = DXGuid.New();
			return p;
		}
	}
}
