namespace IpPbx.Configuration.Controller.Model
{
    public partial class SchemaVersion
    {
    }
}
