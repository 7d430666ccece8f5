/*
 * Runs the tables' editor import methods, starts the debug clock, and builds a pixel-sized canvas
 * with donut, ornament and snow prefabs whose physics components are wired by PhysicsPrefab.
 * Console commands then spawn these objects, drive the pointer at screen pixels, stop the
 * simulator and print its clock. Christmas and the commands need BuildExtras to have run first,
 * since the canvas and prefabs are only assigned there.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using EasterEggs;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>The imported tables, the editor's debug clock and the easter eggs on the UI canvas.</summary>
    public partial class Scene
    {
        public DonutSpawner DonutSpawner { get; private set; }
        RectTransform canvas;
        GameObject ornamentPrefab;
        GameObject snowPrefab;

        partial void BuildExtras()
        {
            // The tables the editor imports from their raw JSON into the asset files.
            Import(CommonData.AirportParking, "LoadAiportParking");
            Import(CommonData.AirportTransLevels, "LoadAirportTransAltsDB");
            Import(CommonData.RunwayThresholdLengths, "LoadRunwayThresholdLengths");
            Console.WriteLine($"Imported tables: {CommonData.AirportParking.AirportParkingList.Count} parking places, " +
                $"{CommonData.AirportTransLevels.AirportTransitionLevels.Count} transition altitudes, {CommonData.RunwayThresholdLengths.RunwayThresholdLengthsList.Count} runway thresholds");

            // The clock reads the shared player and debug data, and is activated only after both
            // fields are set.
            var clockObject = new GameObject("DebugTimeManager");
            clockObject.SetActive(false);
            var clock = clockObject.AddComponent<DebugTimeManager>();
            EngineHost.SetField(clock, "playerData", CommonData.PlayerData);
            EngineHost.SetField(clock, "debugData", CommonData.DebugData);
            clockObject.SetActive(true);

            // A screen-space overlay canvas of 1920 x 1080: world positions are screen pixels.
            canvas = new GameObject("Canvas").AddComponent<RectTransform>();
            // Centring the canvas at (960, 540) with size 1920 x 1080 puts its corners at (0, 0)
            // and (1920, 1080).
            canvas.position = new Vector3(960, 540, 0);
            canvas.sizeDelta = new Vector2(1920, 1080);

            // Makes one entry per DonutType value, each with four sprites named "{type} 0" to
            // "{type} 3", so Describe shows which sprite an image uses.
            var donutData = EngineHost.CreateAsset<DonutDataAsset>(a => EngineHost.SetField(a, "DonutDataEntires",
                Enum.GetValues(typeof(DonutDataAsset.DonutType)).Cast<DonutDataAsset.DonutType>().Select(type => new DonutDataAsset.DonutData
                {
                    donutType = type,
                    donutSprites = Enumerable.Range(0, 4).Select(i => new Sprite { name = $"{type} {i}" }).ToList()
                }).ToList()));
            GameObject donutPrefab = PhysicsPrefab<DonutController>("Donut", 150);
            // The controller's image is the Image that PhysicsPrefab added to the same object.
            EngineHost.SetField(donutPrefab.GetComponent<DonutController>(), "donutImage", donutPrefab.GetComponent<Image>());

            var spawnerObject = new GameObject("DonutSpawner");
            spawnerObject.SetActive(false);
            // The spawner sits under the canvas at x 960, the canvas's horizontal centre, and its
            // donutHolder is the canvas itself.
            spawnerObject.AddComponent<RectTransform>().SetParent(canvas, false);
            spawnerObject.transform.position = new Vector3(960, 900, 0);
            DonutSpawner = spawnerObject.AddComponent<DonutSpawner>();
            EngineHost.SetField(DonutSpawner, "donutDataAsset", donutData);
            EngineHost.SetField(DonutSpawner, "donutPrefab", donutPrefab.GetComponent<DonutController>());
            EngineHost.SetField(DonutSpawner, "donutHolder", canvas);
            spawnerObject.SetActive(true);

            // Ornaments are 80-pixel squares given three sprites named Bauble, Star and Bell.
            ornamentPrefab = PhysicsPrefab<ChristmasOrnamentController>("Ornament", 80);
            EngineHost.SetField(ornamentPrefab.GetComponent<ChristmasOrnamentController>(), "ornamentImage", ornamentPrefab.GetComponent<Image>());
            EngineHost.SetField(ornamentPrefab.GetComponent<ChristmasOrnamentController>(), "ornamentSprites",
                new[] { "Bauble", "Star", "Bell" }.Select(n => new Sprite { name = n }).ToList());

            snowPrefab = EngineHost.CreatePrefab("Snow");
            var snowRect = snowPrefab.AddComponent<RectTransform>();
            // Snow covers the whole canvas, and its image is not a raycast target, so pointer
            // raycasts do not hit it.
            snowRect.sizeDelta = canvas.sizeDelta;
            var snowImage = snowPrefab.AddComponent<Image>();
            snowImage.raycastTarget = false;
            EngineHost.SetField(snowPrefab.AddComponent<SnowController>(), "snowImage", snowImage);

            Commands["/donut"] = ("drop a donut onto the screen", _ => Console.WriteLine("Spawned " + Describe(DonutSpawner.SpawnDonut().gameObject)));
            Commands["/christmas"] = ("let it snow and drop the ornaments", _ => Console.WriteLine(string.Join(", ", Christmas().Select(Describe))));
            Commands["/pointer"] = ("down|drag|up X Y: press, move or release the pointer at screen pixels", Pointer);
            // Any argument other than off does nothing and prints nothing.
            Commands["/sim"] = ("off: close the simulator (the SimConnect link drops)", arg =>
            {
                if (arg == "off")
                    global::Simulator.FlightSimulator.Stop();
            });
            // Seconds of day print as hours, minutes and seconds: 45296 becomes 12:34:56.
            Commands["/clock"] = ("show the simulator clock (the debug clock runs it in the editor)", _ =>
                Console.WriteLine($"Zulu {TimeSpan.FromSeconds(CommonData.PlayerData.simZuluSecondsOfDay):hh\\:mm\\:ss} day {CommonData.PlayerData.simDayOfWeekNum}, " +
                    $"local {TimeSpan.FromSeconds(CommonData.PlayerData.simLocalSecondsOfDay):hh\\:mm\\:ss} ({CommonData.PlayerData.timeOfDay})"));
        }

        /// <summary>
        /// The name must match exactly, spelling such as LoadAiportParking included; if no such
        /// method exists, GetMethod returns null and the Invoke call throws.
        /// </summary>
        static void Import(ScriptableObject asset, string method)
        {
            asset.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(asset, null);
        }

        /// <summary>A UI object with an image and a 2D body under gravity scaled to pixels.</summary>
        static GameObject PhysicsPrefab<T>(string name, float size) where T : PhysicsObjectBase
        {
            // Donuts pass 150 and ornaments 80, giving squares of those pixel sizes.
            GameObject prefab = EngineHost.CreatePrefab(name);
            var rect = prefab.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(size, size);
            prefab.AddComponent<Image>();
            var body = prefab.AddComponent<Rigidbody2D>();
            body.gravityScale = 100f;
            T controller = prefab.AddComponent<T>();
            EngineHost.SetField(controller, "rect", rect);
            EngineHost.SetField(controller, "rb", body);
            return prefab;
        }

        /// <summary>
        /// Instantiates one snow overlay and three ornaments under the canvas and returns them with
        /// the snow first. The ornaments start at y 1000 and at x 480, 960 and 1440, the quarter
        /// points of the 1920-pixel width.
        /// </summary>
        public GameObject[] Christmas()
        {
            GameObject snow = UnityEngine.Object.Instantiate(snowPrefab);
            snow.transform.SetParent(canvas, false);
            return new[] { snow }.Concat(new[] { 480f, 960f, 1440f }.Select(x =>
            {
                GameObject ornament = UnityEngine.Object.Instantiate(ornamentPrefab);
                ornament.transform.SetParent(canvas, false);
                ornament.transform.position = new Vector3(x, 1000, 0);
                return ornament;
            })).ToArray();
        }

        void Pointer(string argument)
        {
            // Needs exactly three tokens with invariant-culture numbers, so "drag 960.5 540"
            // parses the same in any locale, while "960,5" fails.
            string[] parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                Console.WriteLine("Usage: /pointer down|drag|up X Y");
                return;
            }
            var position = new Vector2(x, y);
            // The action word is checked only after both numbers parse, so "hover 1 2" reaches the
            // default usage message.
            switch (parts[0])
            {
                case "down":
                    // Press and release report the object hit, while drag only moves the pointer
                    // and prints nothing.
                    GameObject pressed = EngineHost.PointerDown(position);
                    Console.WriteLine(pressed ? "Pressed " + Describe(pressed) : "Pressed nothing");
                    break;
                case "drag":
                    EngineHost.PointerMove(position);
                    break;
                case "up":
                    GameObject released = EngineHost.PointerUp(position);
                    Console.WriteLine(released is null ? "Released nothing" : "Released " + Describe(released));
                    break;
                default:
                    Console.WriteLine("Usage: /pointer down|drag|up X Y");
                    break;
            }
        }

        static string Describe(GameObject go)
        {
            if (!go)
                return go.name + ": gone";
            // Velocity is shown only for objects with a 2D body, and the position is cast to
            // Vector2, dropping its z.
            var body = go.GetComponent<Rigidbody2D>();
            string motion = body ? $", velocity {body.velocity}" : "";
            return $"{go.name} at {(Vector2)go.transform.position}{motion}, image {go.GetComponent<Image>().sprite?.name}";
        }
    }
}
