// The namespace of the database update library that CommandLineCollector names in a using line;
// nothing of it is called.
namespace SWConfigDataUpdateLib.UpdateDACFx
{
}
