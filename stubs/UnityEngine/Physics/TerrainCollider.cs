// Stand-in for UnityEngine's TerrainCollider: only its type is used; queries do not see it.
namespace UnityEngine;

public class TerrainCollider : Collider
{
}
