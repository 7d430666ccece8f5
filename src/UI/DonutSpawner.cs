using System;
using UnityEngine;

namespace UI
{
    public class DonutSpawner : MonoBehaviour
    {
        public void OnChomp()
        {
            throw new NotImplementedException("issue 15");
        }
    }
}
