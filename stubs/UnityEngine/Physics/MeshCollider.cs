// Stand-in for UnityEngine's MeshCollider: keeps its settings; queries do not see it.
namespace UnityEngine;

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
}
