// Namespace imported by the contract files; it holds no types of its own.
namespace EvmeVia.Hardware.Pharos.RestAPI.Objects
{
}
