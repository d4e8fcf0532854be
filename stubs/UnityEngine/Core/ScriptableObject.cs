// Stand-in for UnityEngine.ScriptableObject: data assets made by CreateInstance (or their constructor).
using System;

namespace UnityEngine;

public class ScriptableObject : Object
{
    public ScriptableObject()
    {
        Engine.Register(this);
    }

    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Type type)
    {
        if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
        {
            Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject.");
            return null;
        }
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        Engine.Awake(so);
        return so;
    }
}
