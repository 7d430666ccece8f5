/*
 * An asset type, created from the editor menu under Runtime Sets/Active Aircraft, that is a
 * RuntimeSet of Aircraft.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Runtime Sets/Active Aircraft")]
public class ActiveAircraftRuntimeSet : RuntimeSet<Aircraft>
{
}
