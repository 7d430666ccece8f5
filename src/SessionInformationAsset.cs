using UnityEngine;

[CreateAssetMenu(menuName = "Data/Session Information")]
public class SessionInformationAsset : ScriptableObject
{
    [field: SerializeField]
    public string SessionId { get; set; }

    // Premium speech seconds left in this session; none unless set.
    [field: SerializeField]
    public float TimeRemaining { get; set; }

    public bool HasNoTimeRemaining => TimeRemaining <= 0f;
}
