/*
 * Draws a team spawn in the editor as a player-sized box standing on the point, plus a ray showing
 * which way it faces, coloured by team.
 */
using UnityEngine;

namespace Nightfall.Game
{
    public class SpawnPoint : MonoBehaviour
    {
        public int team = -1;

        void OnDrawGizmos()
        {
            Gizmos.color = Teams.Color(team);
            Gizmos.DrawWireCube(transform.position + Vector3.up * 0.9f, new Vector3(0.7f, 1.8f, 0.7f));
            Gizmos.DrawRay(transform.position + Vector3.up * 1.6f, transform.forward * 1.2f);
        }
    }
}
