// Stand-in for the Input System's InputBinding: a control path on an action, with an optional override.
namespace UnityEngine.InputSystem;

public struct InputBinding
{
    public InputBinding(string path, string action = null, string groups = null, string processors = null,
        string interactions = null, string name = null)
    {
        this.path = path;
        this.action = action;
        this.groups = groups;
        this.processors = processors;
        this.interactions = interactions;
        this.name = name;
        overridePath = null;
        isComposite = false;
        isPartOfComposite = false;
    }

    public string name { get; set; }
    public string path { get; set; }
    public string overridePath { get; set; }
    public string action { get; set; }
    public string groups { get; set; }
    public string processors { get; set; }
    public string interactions { get; set; }
    public bool isComposite { get; set; }
    public bool isPartOfComposite { get; set; }

    public string effectivePath => overridePath ?? path;

    public override string ToString() => (action != null ? action + ":" : "") + effectivePath;
}
