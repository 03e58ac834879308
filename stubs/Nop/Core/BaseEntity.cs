// Stand-in for nopCommerce's Nop.Core, written from the plug-in's calls.
namespace Nop.Core
{
    /// <summary>Base class of every entity stored in a table of its own.</summary>
    public abstract partial class BaseEntity
    {
        public int Id { get; set; }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a settings class: one Setting row per property.</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Domain.Configuration
{
    public partial class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}
