/*
 * Displays the locally installed game version and compares it with a version string fetched over
 * HTTP, opening an update panel when the two differ. Start reads the local file before starting
 * the coroutine, so the comparison has a value to use; a public method opens the download link.
 */
using System.Collections;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

namespace OverThrust.Global
{
    public class VersionChecker : MonoBehaviour
    {
        [SerializeField] private string versionFileURL = "https://www.game-updates.example/wp-content/uploads/updates/version.txt";
        private string downloadURL = "https://www.game-updates.example/wp-content/uploads/downloads/OverThrust.zip";
        private string currentGameVersion;
        [SerializeField] private TMP_Text versionText;
        [SerializeField] private GameObject versionPanel;
        [SerializeField] private GameObject versionPanelButton;

        private void Start()
        {
            ReadVersionFromFile();
            versionText.text = "Version: " + currentGameVersion;
            StartCoroutine(CheckGameVersion());
        }

        void ReadVersionFromFile()
        {
            string path = Path.Combine(Application.dataPath, "version.txt");
            if (File.Exists(path))
            {
                // Trimming drops trailing newlines, which would otherwise make equal versions
                // compare as different.
                currentGameVersion = File.ReadAllText(path).Trim();
                Debug.Log(currentGameVersion);
            }
            else
            {
                Debug.LogError("version.txt not found");
                // With this value, any successful check opens the panel unless the server text is
                // also "Unknown".
                currentGameVersion = "Unknown";
            }
        }
    
        IEnumerator CheckGameVersion()
        {
            using (UnityWebRequest webRequest = UnityWebRequest.Get(versionFileURL))
            {
                yield return webRequest.SendWebRequest();

                // On a failed request only an error is logged, and the panel stays hidden.
                if (webRequest.result == UnityWebRequest.Result.ConnectionError || webRequest.result == UnityWebRequest.Result.ProtocolError)
                {
                    Debug.LogError("Error: " + webRequest.error);
                }
                else
                {
                    string serverVersion = webRequest.downloadHandler.text.Trim();

                    // This is exact string inequality, not an ordering: a server version of "1.0"
                    // against a local "1.1" still opens the panel.
                    if (currentGameVersion != serverVersion)
                    {
                        Debug.Log("Game version is outdated. Please update the game.");
                        // Selecting the button gives it focus, so keyboard or gamepad navigation
                        // starts on it when the panel appears.
                        EventSystem.current.SetSelectedGameObject(versionPanelButton);
                        versionPanel.SetActive(true);
                    }
                    else
                    {
                        Debug.Log("Game version is up-to-date.");
                    }
                }
            }
        }

        public void DownloadGame()
        {
            Application.OpenURL(downloadURL);
        }
    }
}
