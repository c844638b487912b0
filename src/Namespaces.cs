/*
 * Defines a constant namespace URI string for the agent's services.
 */
namespace ZENMETRA.Services.Agent
{
    public class Namespaces
    {
        public const string Agent = "http://www.vendor.example/ZENMETRA/Services/Agent/";
    }
}
