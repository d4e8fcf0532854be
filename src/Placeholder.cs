/*
 * Builds simple primitive meshes as a fallback model for each weapon kind and for ammo boxes.
 * Weapon and Box each create an empty root named "Model" and hang children on it through Part,
 * which adds a collider-free primitive with a local pose and optional material, and through Empty,
 * which adds a bare marker transform such as "Muzzle".
 */
using UnityEngine;

namespace HazardPay
{
    /// <summary>
    /// Primitive stand-ins for the art when the bundle does not carry a model, using the template
    /// item's material.
    /// </summary>
    internal static class Placeholder
    {
        internal static GameObject Weapon(WeaponKind k, GrabbableObject template)
        {
            var root = new GameObject("Model");
            // Null when there is no template or it has no main renderer; Part then keeps the
            // primitive's default material.
            var mat = template != null && template.mainObjectRenderer != null ? template.mainObjectRenderer.sharedMaterial : null;

            if (k == WeaponKind.Bat)
            {
                // The cylinders are turned 90° on X so their length lies along Z; a unit cylinder
                // is two units tall, so the handle (Y scale 0.2) runs 0.4 around z 0.12 and the
                // barrel 0.5 around z 0.55, overlapping near z 0.3.
                Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0f, 0.12f), new Vector3(0.035f, 0.2f, 0.035f), new Vector3(90, 0, 0), mat);
                Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0f, 0.55f), new Vector3(0.06f, 0.25f, 0.06f), new Vector3(90, 0, 0), mat);
            }
            else if (k == WeaponKind.Handgun)
            {
                Part(root, PrimitiveType.Cube, new Vector3(0f, 0.02f, 0.06f), new Vector3(0.03f, 0.035f, 0.19f), Vector3.zero, mat);
                Part(root, PrimitiveType.Cube, new Vector3(0f, -0.04f, 0f), new Vector3(0.028f, 0.1f, 0.035f), new Vector3(-15, 0, 0), mat);
                Empty(root, "Muzzle", new Vector3(0f, 0.02f, 0.16f));
            }
            else
            {
                var len = k == WeaponKind.Pump ? 0.95f : k == WeaponKind.Sniper ? 1.1f : 1f;

                var barrel = k == WeaponKind.Railgun ? 0.11f : 0.05f;
                // The barrel is centred at 0.3 of its length, so the muzzle at 0.8 sits on its
                // front face: for the sniper, 0.33 + 1.1 / 2 = 0.88 = 1.1 × 0.8.
                Part(root, PrimitiveType.Cube, new Vector3(0f, 0.02f, len * 0.30f), new Vector3(barrel, barrel + 0.02f, len), Vector3.zero, mat);
                Part(root, PrimitiveType.Cube, new Vector3(0f, -0.06f, -0.05f), new Vector3(0.035f, 0.1f, 0.04f), new Vector3(-15, 0, 0), mat);
                if (k == WeaponKind.Sniper)
                    Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.08f, 0.15f), new Vector3(0.04f, 0.15f, 0.04f), new Vector3(90, 0, 0), mat);
                Empty(root, "Muzzle", new Vector3(0f, 0.02f, len * 0.8f));
            }
            return root;
        }

        internal static GameObject Box(AmmoKind k)
        {
            var root = new GameObject("Model");
            Part(root, PrimitiveType.Cube, Vector3.zero, new Vector3(0.12f, 0.07f, 0.08f), Vector3.zero, null);
            return root;
        }

        private static void Part(GameObject root, PrimitiveType type, Vector3 pos, Vector3 scale, Vector3 euler, Material mat)
        {
            var p = GameObject.CreatePrimitive(type);
            // Removed at once rather than at the end of the frame, so the primitive carries no
            // collider of its own.
            Object.DestroyImmediate(p.GetComponent<Collider>());
            p.transform.SetParent(root.transform, false);
            p.transform.localPosition = pos;
            p.transform.localScale = scale;
            p.transform.localEulerAngles = euler;
            if (mat != null) p.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }

        private static void Empty(GameObject root, string name, Vector3 pos)
        {
            var p = new GameObject(name);
            p.transform.SetParent(root.transform, false);
            p.transform.localPosition = pos;
        }
    }
}
