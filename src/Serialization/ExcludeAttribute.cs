using System;

namespace CyvaNex.Serialization
{
	/// <summary>
	/// Serve de base para definir condições ao serializador. Quando o serializador encontrar
	/// alguma propriedade marcada com ExcludeAttribute (ou derivado), ele consultará era propriedade Exclude
	/// para decidir se ira serializar ou não.
	/// Todas as propriedades são serializadas por padrão
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, Inherited=true, AllowMultiple = false)]
	public abstract class ExcludeAttribute:Attribute
	{
		/// <summary>
		/// Se marcado como true, indica que a propriedade não será serializada
		/// </summary>
		public abstract bool Exclude
		{
			// Read each time a property is considered, so the result can vary with the
			// environment.
			get;
		}
	}

	/// <summary>
	/// Marca a propriedade como excluída do processo de serialziação
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
	public sealed class ExcludeFromSerializationAttribute:ExcludeAttribute
	{
		public override bool Exclude
		{
			// Excludes in every environment.
			get{ return true; }
		}
	}

	/// <summary>
	/// Espeifica que o campo será incluso para serialização somente se o ambiente estiver em modo Design
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
	public class DesignerExclusive:ExcludeAttribute
	{
		public override bool Exclude
		{
			// The property is saved while in the designer and skipped otherwise.
			get{ return !DXProject.IsInDesigner; }
		}
	}
}
