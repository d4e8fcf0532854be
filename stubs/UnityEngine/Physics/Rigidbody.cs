// Stand-in for UnityEngine's Rigidbody: a plain component, nothing is simulated.
namespace UnityEngine;

public class Rigidbody : Component
{
}
