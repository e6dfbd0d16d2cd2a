/*
 * Holds a server name and an instance name, both empty by default.
 */
namespace PelriVan;

public class SqlServerInstance
{
    public string ServerName { get; set; } = "";

    public string InstanceName { get; set; } = "";
}
