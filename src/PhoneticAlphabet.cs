/*
 * Keeps letter-to-code pairs as a serialized list and rebuilds a dictionary from them on Awake and
 * whenever the asset is edited, so lookups go through Alphabet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "BeyondATC/Phonetic Alphabet Asset")]
public class PhoneticAlphabet : ScriptableObject
{
    [field: SerializeField]
    public List<AlphabetPairs> AlphabetData { get; private set; } = new();

    public Dictionary<string, string> Alphabet { get; private set; } = new();

    [Serializable]
    public struct AlphabetPairs
    {
        public string letter;
        public string code;
    }

    void CopyData()
    {
        foreach (var alphaPair in AlphabetData)
        {
            AlphabetData.Add(alphaPair);
        }
    }

    void Awake()
    {
        BuildDictionary();
    }

    private void OnValidate()
    {
        BuildDictionary();
    }

    /// <summary>
    /// Clearing first keeps the dictionary in step with the list. Dictionary.Add throws on a
    /// repeated letter, so each letter must appear only once.
    /// </summary>
    void BuildDictionary()
    {
        Alphabet.Clear();

        foreach (var alphaPair in AlphabetData)
        {
            Alphabet.Add(alphaPair.letter, alphaPair.code);
        }
    }
}
