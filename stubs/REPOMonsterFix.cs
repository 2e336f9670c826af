// Stand-in for the monster-fix mod: its helper that scans the scene every checkInterval seconds,
// or on the next frame when immediateCheckRequested is set; here the scan only counts itself.
using UnityEngine;

namespace REPOMonsterFix
{
    public class FixerHelper : MonoBehaviour
    {
        public float checkInterval = 0.5f;
        public bool immediateCheckRequested;
        public int scanCount;
        float _nextCheck;

        void Update()
        {
            if (immediateCheckRequested || Time.realtimeSinceStartup >= _nextCheck)
            {
                immediateCheckRequested = false;
                _nextCheck = Time.realtimeSinceStartup + checkInterval;
                scanCount++;
            }
        }
    }
}
