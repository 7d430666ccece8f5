/*
 * Makes this scene object drive a tug object injected into the connected simulator. SpawnTug hands
 * the controller to the injector and sets the spawned flag, and UpdateTugObjectId stores the
 * object id. Each frame, while the sim is connected and the id is positive, Update pushes the
 * object's world coordinate and true heading to that object. RemoveTug and OnDestroy delete the
 * sim object, and any id of 0 or less means none exists.
 */
using System.Net.NetworkInformation;
using TrafficAI;
using Makaretu.Dns;
using Newtonsoft.Json;
using SocketIOClient;
using UnityEngine;

public class PushbackTugController : MonoBehaviour
{
    [SerializeField] private GameObject meshContent;

    [SerializeField] private CommonData commonData;

    [Space]
    [SerializeField] private SimInjector simInjector;

    /// <summary>
    /// Starts at -1, meaning no sim object; Update, RemoveTug and OnDestroy all treat any value of
    /// 0 or less as absent.
    /// </summary>
    [SerializeField] public int tugObjectId = -1;

    [SerializeField] public string tugModel;

    public void DestroySelf()
    {
        Destroy(gameObject);
    }

    private void Update()
    {
        if (!ServerCommunicator.exists || !ServerCommunicator.main.IsSimConnected)
        {
            return;
        }

        if (tugObjectId <= 0)
        {
            return;
        }

        // Converts the scene position back into a world coordinate, using the player data as the
        // reference.
        var worldCoord = TransformUtilities.InverseTransformCoord(transform.position, commonData.PlayerData);
        float headingTrue = PositionUtilities.ReturnHeadingFromVector(transform.forward);

        simInjector.UpdateObject(tugObjectId, worldCoord, headingTrue);
    }

    public void UpdateTugObjectId(int objectId)
    {
        tugObjectId = objectId;
    }

    public bool tugSpawnedFlag;

    public void SpawnTug()
    {
        tugSpawnedFlag = true;
        simInjector.InjectTug(this);
    }

    public void RemoveTug()
    {
        if (tugObjectId > 0)
            simInjector.RemoveObject(tugObjectId);
        // Reset after removal so later frames and OnDestroy stop addressing the deleted object.
        tugObjectId = -1;
        tugSpawnedFlag = false;
    }

    private void Start()
    {
        // Outside the editor the placeholder mesh is destroyed, leaving only the transform that
        // drives the sim object.
        if (meshContent && !Application.isEditor)
        {
            Destroy(meshContent);
        }
    }

    private void OnDestroy()
    {
        // Unlike Update, removal here also requires isInitializedDirectSimmconnect to be set.
        if (!ServerCommunicator.exists || !ServerCommunicator.main.IsSimConnected || !ServerCommunicator.main.isInitializedDirectSimmconnect)
        {
            return;
        }

        if (tugObjectId <= 0)
        {
            return;
        }

        simInjector.RemoveObject(tugObjectId);
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawRay(transform.position, transform.forward * 3f);
    }
}
