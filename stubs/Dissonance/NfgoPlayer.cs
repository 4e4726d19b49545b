// Stand-in for Dissonance voice chat (Integrations.Unity_NFGO.NfgoPlayer): plain working replacement, not Dissonance's code.
using UnityEngine;

namespace Dissonance.Integrations.Unity_NFGO
{
    /// <summary>Ties a networked player to its Dissonance player id.</summary>
    public class NfgoPlayer : MonoBehaviour
    {
        public string PlayerId { get; set; }
    }
}
