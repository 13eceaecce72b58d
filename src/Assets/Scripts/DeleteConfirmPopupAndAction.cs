/*
 * Manages a single confirmation popup for deleting a directory. ShowDeletePopup stores a path and
 * a panel in static fields and shows the popup. Confirm then deletes that directory recursively,
 * calls TogglePanel(true) on the stored panel and hides the popup; Cancel only hides it. Because
 * all state is static, the first instance to run Start becomes the shared one.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.IO;

namespace jalledex.basicIC10Compiler.UI
{
	public class DeleteConfirmPopupAndAction : MonoBehaviour
	{
        [NonSerialized] static DeleteConfirmPopupAndAction _Instance = null;

		// Assigned in the inspector
		public Button confirm;
		public Button cancel;

        [NonSerialized] static string pathToDelete = "";

        [NonSerialized] static PanelOpenClose panelToCloseOnOpen = null;

        void Start()
        {
            confirm.onClick.AddListener(OnClickConfirmDelete);
            cancel.onClick.AddListener(OnClickCancel);
            // Only the first instance to start registers itself and hides. Later instances still
            // hook up their own buttons but leave _Instance unchanged.
            if (_Instance == null)
            {
                _Instance = this;
                this.gameObject.SetActive(false);
            }
        }


		public static void ShowDeletePopup(string _pathToDelete, PanelOpenClose _panelToCloseOnOpen)
        {
            if (_Instance == null)
            {
                Debug.LogError("No 'DeleteConfirmPopupAndAction' instance set!");
                return;
            }

            if (_pathToDelete == "")
            {
                Debug.LogError("Path has not been set!");
                return;
            }
            _Instance.gameObject.SetActive(true);
            // The path and panel are stored only after both checks pass, so a rejected call leaves
            // the previous target in place.
            panelToCloseOnOpen = _panelToCloseOnOpen;
            pathToDelete = _pathToDelete;
        }

		public static void OnClickConfirmDelete()
		{
			// Uses whatever path ShowDeletePopup last stored; with none stored, pathToDelete is
			// still its initial value.
			Directory.Delete(pathToDelete, true);
            panelToCloseOnOpen.TogglePanel(true);
            _Instance.gameObject.SetActive(false);
        }

		public static void OnClickCancel()
		{
            _Instance.gameObject.SetActive(false);
		}


	}

}
