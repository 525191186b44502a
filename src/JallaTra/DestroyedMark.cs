/*
 * Empty marker component with no fields or behaviour of its own.
 */
using UnityEngine;
namespace JallaTra
{
	public class DestroyedMark : MonoBehaviour 
	{
	}
}
