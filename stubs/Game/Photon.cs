/*
 * Stand-in for Photon PUN's PhotonView as the game carries it (assembly Assembly-CSharp, namespace
 * Photon.Pun). With one player, every target is this machine: RPC calls the named method on the
 * components of the view's own object. Written from the plug-in's calls; it is not Photon's code.
 */
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered
    }

    public class PhotonView : MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered)
            {
                return;
            }
            foreach (Component component in GetComponents(typeof(MonoBehaviour)))
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.GetParameters().Length == parameters.Length)
                {
                    method.Invoke(component, parameters);
                }
            }
        }
    }
}
