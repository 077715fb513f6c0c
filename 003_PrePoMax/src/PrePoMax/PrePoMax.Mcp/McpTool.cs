namespace PrePoMax.Mcp
{
    // One tool the MCP server offers: its name, title, description, the JSON schema of its arguments and whether it only reads.
    public class McpTool
    {
        // Properties                                                                                                               
        public string Name { get; }
        public string Title { get; }
        public string Description { get; }
        // JSON text
        public string InputSchema { get; }
        public bool IsReadOnly { get; }


        // Constructors                                                                                                             
        public McpTool(string name, string title, string description, string inputSchema, bool isReadOnly)
        {
            Name = name;
            Title = title;
            Description = description;
            InputSchema = inputSchema;
            IsReadOnly = isReadOnly;
        }
    }
}
