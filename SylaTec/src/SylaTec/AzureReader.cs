// The files of this part import SylaTec.AzureReader but use nothing from it; declaring the
// namespace here lets those imports resolve.
namespace SylaTec.AzureReader
{
}
