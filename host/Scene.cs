using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Lays out the scene in code: the program's managers, controllers, assets and events, wired as the
    /// scene, prefabs and asset files would. Tests build the scene through the same code. Each area adds
    /// its part in a file of its own (Scene.*.cs).
    /// </summary>
    public partial class Scene
    {
        public ConsoleInput Input { get; private set; }
        public CommonData CommonData { get; private set; }

        /// <summary>The '/' commands: name, help line, action taking the rest of the line.</summary>
        public readonly Dictionary<string, (string help, Action<string> run)> Commands = new Dictionary<string, (string, Action<string>)>();

        /// <summary>Base address of the web services' stand-in (stubs/WebServices), started once per process on 127.0.0.1.</summary>
        public static string WebServicesUrl => webServices.Value;
        static readonly Lazy<string> webServices = new Lazy<string>(WebServices.WebServicesHost.Start);

        /// <summary>Where a typed line that is not a command goes: the pilot's transmission.</summary>
        public Action<string> OnTransmission;

        public static Scene Build()
        {
            var scene = new Scene();
            scene.Input = new ConsoleInput(scene);
            scene.BuildAssets();
            NavDatabase.Build();
            scene.BuildFlight();
            scene.BuildPlanning();
            scene.BuildSpeech();
            scene.BuildComms();
            scene.BuildLLM();
            scene.BuildTraffic();
            scene.BuildIfrGround();
            scene.BuildIfrAir();
            scene.BuildCircuits();
            scene.BuildServers();
            scene.BuildExtras();
            return scene;
        }

        partial void BuildFlight();
        partial void BuildPlanning();
        partial void BuildComms();
        partial void BuildSpeech();
        partial void BuildTraffic();
        partial void BuildServers();
        partial void BuildExtras();

        void BuildAssets()
        {
            PhoneticAlphabet alphabet = EngineHost.CreateAsset<PhoneticAlphabet>(a => EngineHost.SetField(a, "AlphabetData",
                IcaoAlphabet.Select(code => new PhoneticAlphabet.AlphabetPairs { letter = code.Substring(0, 1).ToUpper(), code = code }).ToList()));
            CommonData = EngineHost.CreateAsset<CommonData>(data =>
            {
                EngineHost.SetField(data, "PhoneticAlphabet", alphabet);
                FillAssets(data);
            });
        }

        static readonly string[] IcaoAlphabet = { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India", "Juliett", "Kilo", "Lima", "Mike", "November", "Oscar", "Papa", "Quebec", "Romeo", "Sierra", "Tango", "Uniform", "Victor", "Whiskey", "X-ray", "Yankee", "Zulu" };

        /// <summary>
        /// Gives each empty serialized asset reference of target an asset of its own, as the project's asset
        /// files would; what must be shared or hold data is set before this runs.
        /// </summary>
        public static void FillAssets(object target, int depth = 0)
        {
            for (Type type = target.GetType(); type != null && type != typeof(ScriptableObject) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(ScriptableObject).IsAssignableFrom(field.FieldType) || field.FieldType.IsAbstract || field.GetValue(target) != null)
                        continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)
                        continue;
                    var asset = (ScriptableObject)typeof(EngineHost).GetMethod(nameof(EngineHost.CreateAsset)).MakeGenericMethod(field.FieldType)
                        .Invoke(null, new object[] { null });
                    if (depth < 2)
                        FillAssets(asset, depth + 1);
                    field.SetValue(target, asset);
                }
            }
        }
    }
}
