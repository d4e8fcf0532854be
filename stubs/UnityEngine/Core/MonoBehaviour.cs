// Stand-in for UnityEngine.MonoBehaviour: script components; their messages (Awake, Start, Update, ...)
// are found and called by reflection by UnityEngine.Engine, and coroutines run on the engine's frames.
using System.Collections;

namespace UnityEngine;

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new System.NullReferenceException("routine is null");
        if (m_GameObject == null || !m_GameObject.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            return null;
        }
        return Engine.StartCoroutine(this, routine);
    }

    public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(this, routine);

    public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(this, routine);

    public void StopAllCoroutines() => Engine.StopAllCoroutines(this);
}
