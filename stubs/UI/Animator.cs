// Stand-in for Unity's Animator (not the real engine): accepts state changes, animates nothing.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public void Play(string stateName)
        {
        }
    }
}
