/*
 * Base for project items that refer to their project and category by numeric ID instead of by
 * object reference, and resolve those IDs each time the properties are read.
 */
using System.ComponentModel;
using CyvaNex.Serialization;
using CyvaNex;
namespace CyvaNex
{
	public abstract class DXProjectElement
	{
        [Browsable(false)]
		public ulong IDProject
		{
			get;
			set;
		}
        [Browsable(false), ExcludeFromSerialization]
		public DXProject Project
		{
			get
			{
				// Looked up on each access, so the element never holds the project object itself;
				// assigning null throws.
				return DXProject.FromID(this.IDProject);
			}
			set
			{
				this.IDProject = value.ID;
			}
		}
		[ReadOnly(true)]
		public ulong ID
		{
			get;
			set;
		}
		public virtual string Name
		{
			get;
			set;
		}
		[Browsable(false)]
		public ulong? IDCategory
		{
			get;
			set;
		}
        [ExcludeFromSerialization]
		public virtual DXProjectCategory Category
		{
			get
			{
				if (!this.IDCategory.HasValue)
				{
					return null;
				}
				// Resolved through the project, so a category ID that no longer matches any
				// category gives whatever CategoryFromID returns.
				return this.Project.CategoryFromID(this.IDCategory.Value);
			}
			set
			{
				if (value == null)
				{
					this.IDCategory = default(ulong?);
				}
				else
				{
					this.IDCategory = new ulong?(value.ID);
				}
			}
		}
		public string CategoryName
		{
			get
			{
				if (this.Category == null)
				{
					// Uncategorized elements report "Default", which is also the folder name used
					// in image paths.
					return "Default";
				}
				return this.Category.Name;
			}
		}
		public virtual void OnCategoryNameChanged()
		{
		}
		public override string ToString()
		{
			if (this.Category == null)
			{
				return this.Name;
			}
			// For example, "Enemies.bat", or just "bat" with no category.
			return this.Category.Name + "." + this.Name;
		}
		public DXProjectElement()
		{
			this.ID = DXGuid.New();
			this.Name = null;
		}
	}
}
