using ServersideQoL;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
    }
}
