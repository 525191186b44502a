/*
 * Forwards each OnGUI call to the Reporter component on this GameObject.
 */
using UnityEngine;

public class ReporterGUI : MonoBehaviour
{
	void Awake()
	{
		mReporter = gameObject.GetComponent<Reporter>();
	}

	void OnGUI()
	{
		mReporter.OnGUIDraw();
	}
	
	private Reporter mReporter;
}
