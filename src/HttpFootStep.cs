/*
 * Reports a pre-game step to an HTTP endpoint through a singleton component that is created on
 * first use. AddBeforeGameStep fills the URL template with the log type, the step number, an extra
 * string and an MD5 signature. The signature is taken over the log type, the step and md5Key. It
 * then starts a coroutine that sends the request and logs any error.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;

public class HttpFootStep : MonoBehaviour {
	public static HttpFootStep inst;

	public static string urlBase {
		get {
			// The base comes from the HOTUPDATE_FOOTSTEP_URL environment variable when it is set,
			// otherwise from the built-in address. The path is appended directly, so the base must
			// end with a slash. Placeholders {0} to {3} are filled by string.Format in
			// AddBeforeGameStep.
			return (System.Environment.GetEnvironmentVariable("HOTUPDATE_FOOTSTEP_URL") ?? "http://203.0.113.10:80/") + "platform/api/getClient/?log_type={0}&step={1}&str={2}&key={3}";
		}
	}
	public static HttpFootStep Instance
	{
		get {
			// Created on first access. DontDestroyOnLoad keeps the object across scene loads so
			// coroutines started on it keep running, and the hide flags keep it out of the
			// inspector and out of saved scenes.
			if (inst == null) {
				GameObject footStepObj = new GameObject ("HttpFootStep");
				footStepObj.hideFlags = HideFlags.DontSave | HideFlags.HideInInspector;
				DontDestroyOnLoad (footStepObj);
				inst = footStepObj.AddComponent<HttpFootStep> ();
			}

			return inst;
		}
	}

	public static string md5Key = "YOUR_MD5_KEY";
	/// <summary>
	/// Returns the MD5 of the UTF-8 bytes as 32 uppercase hex characters, or null for null input.
	/// </summary>
	public static string GetMd5(string input)
	{
		if (input==null) {
			return null;
		}
		MD5 md5Hash = System.Security.Cryptography.MD5.Create ();
		byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
		StringBuilder stringBuilder = new StringBuilder ();
		for (int i = 0; i < data.Length; i++) {
			stringBuilder.AppendFormat ("{0:X2}", data [i]);
		}
		return stringBuilder.ToString ();
	}
	private static int beforeGame = 100;

	//游戏进入前步骤
	public void AddBeforeGameStep(kBeforeGameRecord subType, string external = null){
		if (external == null) {
			external = Application.bundleIdentifier;
		}

		var logType = beforeGame;

		// The signed text joins log type, step and key with no separator; for example, 100 and
		// step 3 give "1003" followed by the key.
		var tmp = string.Format ("{0}{1}{2}", logType, (int)subType, md5Key);
		var key = GetMd5 (tmp);

		string url = string.Format(urlBase,
			logType,//log_type
			(int)subType,//step
			external,
			key
		);
		StartCoroutine (SendData (url));
	}



	IEnumerator SendData(object data)
	{
		string url = data as string;
		WWW www = new WWW(url);
		yield return www;

		if (www.error != null)
		{
			Debug.LogError(www.error);
		}
		www.Dispose ();
	}
}
