// Stand-in for the SwaggerWcf attributes (OpenAPI metadata on WCF REST services): attributes only, with the
// arguments 018's REST services pass. Nothing reads them; no Swagger document is generated or served.
using System;

namespace SwaggerWcf.Attributes
{
    /// <summary>Base path of a REST service class.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class SwaggerWcfAttribute : Attribute
    {
        public SwaggerWcfAttribute(string servicePath)
        {
            ServicePath = servicePath;
        }

        public string ServicePath { get; }
    }

    /// <summary>Groups an operation (or service) under a tag.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerWcfTagAttribute : Attribute
    {
        public SwaggerWcfTagAttribute(string name, bool requiresAuthentication = true)
        {
            Name = name;
            RequiresAuthentication = requiresAuthentication;
        }

        public string Name { get; }

        public bool RequiresAuthentication { get; }
    }

    /// <summary>A request header an operation reads.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerWcfHeaderAttribute : Attribute
    {
        public SwaggerWcfHeaderAttribute(string name, string description = null, string example = null, bool isRegex = false)
        {
            Name = name;
            Description = description;
            Example = example;
            IsRegex = isRegex;
        }

        public string Name { get; }

        public string Description { get; }

        public string Example { get; }

        public bool IsRegex { get; }

        public bool Required { get; set; }

        public string DefaultValue { get; set; }
    }

    /// <summary>Summary and description of an operation.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class SwaggerWcfPathAttribute : Attribute
    {
        public SwaggerWcfPathAttribute(string summary, string description = null)
        {
            Summary = summary;
            Description = description;
        }

        public string Summary { get; }

        public string Description { get; }
    }
}
