/*
 * Runs a compiler front end either as an interactive editor or as a one-shot command line tool.
 * Both modes put the input into the shared static CompilerThread state and start a worker thread
 * that runs the compile pipeline. A coroutine then polls that state's flags until the job ends or
 * its wait runs out. The interactive side polls the input editor and recompiles once the text
 * stops changing, then fills the output and error panels and colours a status image. The command
 * line side reads its paths from the arguments and writes the output and a JSON error log to files
 * before quitting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using jalledex.basicIC10Compiler;
using jalledex.basicIC10Compiler.Utils;
using jalledex.basicIC10Compiler.Compiler;
using InGameTextEditor;

namespace jalledex.basicIC10Compiler.UI {

	public class ApplicationScript_V3 : MonoBehaviour {

		public InGameTextEditor.TextEditor inputTextEditor;
		public InGameTextEditor.TextEditor errorsTextEditor;
		public InGameTextEditor.TextEditor outputTextEditor;

		public string versionFileURL = "https://raw.githubusercontent.com/synenix/Stationeers-IC10-Automation/main/Basic-IC10/version.txt";
		public GameObject loadingAnimation;

		public Image compilerResult;
		public Color compilerResult_Red;
		public Color compilerResult_Orange;
		public Color compilerResult_Green;

		public StringScriptableObject currentVersion;
		public GameObject newVersionPopup;

		/// <summary>
		/// Edit-detection state used by Start and CheckAndCompileIfNeeded: lastInput is the text
		/// seen on the previous poll, and processed is set once that text has been sent to
		/// CompileCode.
		/// </summary>
		bool processed = false;
		string lastInput;
		string inputTextcontent;

		/// <summary>
		/// Static, so the worker thread reads it inside CompilerThread.Execute; when true the
		/// output is the translator's result, with no optimizer or codegen pass.
		/// </summary>
		static bool intermediateCodeMode = false;


		// =================================================================================
		// ===============================================================================
		// =================================================================================
		// Startup coroutine

		IEnumerator Start () {
			// check if we are trying to run a command line compile operation instead
			string[] args = Environment.GetCommandLineArgs();
			// args[0] is the executable path, so "compile" must be the first real argument; yield
			// return on the nested IEnumerator waits for the whole file compile before quitting.
			if (args.Length > 1 && args[1] == "compile") {
				yield return CompileCodeFromCommandLine(args);
				Application.Quit();
				yield break;
			}

			newVersionPopup.SetActive(false);
			StartCoroutine(CheckVersion());

			SetResultEmpty();

			yield return new WaitForSeconds(0.1f);

			if (Application.platform == RuntimePlatform.LinuxPlayer)
			{
				errorsTextEditor.PrepareForChanges();
				errorsTextEditor.SetText("Stationeers path set to '" + FileControllers.FilesLister.stationeersFolder + "'.");
			}
			else
			{
				errorsTextEditor.PrepareForChanges();
				errorsTextEditor.SetText("Welcome !");
			}

			// Debounce loop: a compile starts only when the text is unchanged across two polls 0.5
			// s apart. For example, "a" typed before tick 1 sets lastInput="a"; tick 2 sees the
			// same text and compiles; tick 3 does nothing because processed is true.
			while(true) {
				yield return new WaitForSeconds(0.5f);
				inputTextcontent = inputTextEditor.Text;

				if(lastInput == inputTextcontent) {
					if(!processed) {
						if(inputTextcontent != "") {
							StartCoroutine(CompileCode(inputTextcontent));
							processed = true;
						}
					}
				} else {
					processed = false;
					lastInput = inputTextcontent;
				}
			}
		}

		void Update() {
			// switch intermediate code mode
			if(Input.GetKeyDown(KeyCode.F1)) {
				intermediateCodeMode = !intermediateCodeMode;

				// Clearing the cached text makes CheckAndCompileIfNeeded see a difference and
				// reset processed, so the unchanged script is recompiled in the newly selected
				// mode.
				inputTextcontent = "";
				StartCoroutine(CheckAndCompileIfNeeded());
			}
		}


		public IEnumerator CheckAndCompileIfNeeded() { // called when scripts are changed (when dropdown content changes)

			if(inputTextEditor.Text != inputTextcontent) { // the content has been modified, even if the text editor lost focus
				processed = false;
			}
			inputTextcontent = inputTextEditor.Text;


			// Skips the compile when this exact text was already sent; the debounce loop in Start
			// shares the same flags, so it will not compile it again either.
			if(processed) {
				yield break;
			}

			lastInput = inputTextcontent;
			processed = true;
			
			yield return CompileCode(inputTextcontent);
		}


		IEnumerator CompileCodeFromCommandLine(string[] args) {
			yield return null;

			string input_file = "";
			string output_file = "";
			string error_file = "";

			// parse arguments
			for(int i=0; i < args.Length; ++i) {
				if(args[i] == "-input" && i+1 < args.Length) {
					++i;
					input_file = args[i];
				} else if(args[i] == "-output" && i+1 < args.Length) {
					++i;
					output_file = args[i];
				} else if(args[i] == "-error" && i+1 < args.Length) {
					++i;
					error_file = args[i];
				}
			}

			// The error path is checked first because every later failure is reported by writing
			// to that file; without it only the Unity log gets the message.
			if(error_file == "") {
				Debug.LogError("Error output must be defined using '-error file_path' !");
				yield break;
			}

			if(input_file == "") {
				CompileCodeFromCommandLine_LogError(error_file, "Input file path must be defined using '-input file_path' !");
				yield break;
			}

			if(output_file == "") {
				CompileCodeFromCommandLine_LogError(error_file, "Output file path must be defined using '-output file_path' !");
				yield break;
			}

			// read input
			string input_code = "";
			try {	
				input_code = File.ReadAllText(input_file, Encoding.UTF8); // if file doesn't exist, readAllText will throw FileNotFoundException
			} catch (Exception e) {
				CompileCodeFromCommandLine_LogError(error_file, "Impossible to read the provided input file '" + input_file + "' : " + e.Message);
				yield break;
			}

			if(input_code == "") {
				CompileCodeFromCommandLine_LogError(error_file, "Input file '" + input_file + "' is empty !");
				yield break;
			}

			// perform compling
			ErrorMessages.ResetMessages();

			// Flags must be set before the thread starts so the wait loop below does not read the
			// finished state of an earlier job.
			CompilerThread.jobFinalized	= false;
			CompilerThread.jobRunning	= true;
			CompilerThread.jobError		= false;
			CompilerThread.inputCode	= input_code;

			CompilerThread.thread = new Thread(CompilerThread.Execute);
			CompilerThread.thread.Start();

			// wait for thread to finish (timeout 50 seconds)
			bool compileFailed = false;
			// 1000 polls of 0.05 s of real time give the 50 s limit; jobError is checked first
			// because Execute also sets jobFinalized when it fails.
			for(int i=0; i < 1000; ++i) {
				yield return new WaitForSecondsRealtime(0.05f);
				if(CompilerThread.jobError) {
					compileFailed = true;
					break;
				} else if(CompilerThread.jobFinalized) {
					break;
				}
			}

			if(!compileFailed) {
				if(!CompilerThread.jobFinalized) { // timeout (possible infinite loop)
					CompilerThread.thread.Interrupt(); // stop the thread
					CompilerThread.outputCode = new List<string>();
					ErrorMessages.ResetMessages();
					ErrorMessages.App_LogError("Compilation stopped by timeout after 100 secs.");
					ErrorMessages.App_LogError("This may indicate that the script has too much structure or syntax errors.");
					CompilerThread.jobError = true;
				}

				// write output code
				StringBuilder sb = new StringBuilder();
				// Counts only compiler output lines; the header comment added later is not
				// counted, so 128 real lines trigger the warning.
				int lines = 0;
				foreach (string line in CompilerThread.outputCode) {
					sb.AppendFormat("{0}\n", line);
					++lines;
				}

				yield return null; // give threads a chance to run

				if(lines >= 128) {
					ErrorMessages.App_LogWarningFormat("Codegen: The compiled code contains {0} lines. You may need to optimized it, reduce variables, avoid use functions, etc. or delegate part of the code to another IC.", lines);
				}

				sb.AppendFormat("# Compiled at {0} by Synenix's Basic10.\n", System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") );

				yield return null; // give threads a chance to run

				try {
					File.WriteAllText(output_file, sb.ToString(), Encoding.UTF8);
				} catch(System.Exception e) {
					ErrorMessages.App_LogErrorFormat("Unable to write output code in file '{0}' : {1}", output_file, e.Message);
				}
			}


			// write error log
			CompileCodeFromCommandLine_LogError(error_file, ErrorMessages.getAllErrors_JSON());

			yield return null; // give threads a chance to run
		}


		/// <summary>
		/// Failure to write the error file itself can only be reported to the Unity log.
		/// </summary>
		void CompileCodeFromCommandLine_LogError(string errorFilePath, string errorMessages) {
			try {
				File.WriteAllText(errorFilePath, errorMessages, Encoding.UTF8);
			} catch(Exception e) {
				Debug.LogErrorFormat("Unable to write error log in file '{0}' : {1}", errorFilePath, e.Message);
			}
		}


		// =================================================================================
		// ===============================================================================
		// =================================================================================
		// Compile coroutine

		IEnumerator CompileCode(string _input) {
			// set loading animation
			SetResultGenerating();

			// reset all error messages
			ErrorMessages.ResetMessages();

			// reset errors panel text
			errorsTextEditor.PrepareForChanges();
			errorsTextEditor.SetText("");

			// reset output panel text
			outputTextEditor.PrepareForChanges();
			outputTextEditor.SetText("");

			// Updates the status image and clears both panels first, so old output is never shown
			// beside new errors.
			yield return null; // give a chance to the compiler thread to finish

			// if the compiler thread is running, stop waiting for it and let it end (a thread cannot be aborted here)
			if(CompilerThread.thread != null && CompilerThread.thread.IsAlive) {
				CompilerThread.jobFinalized	= true;
				CompilerThread.jobRunning	= false;
				CompilerThread.jobError		= true;
				yield return new WaitForSecondsRealtime(0.5f);
				while(CompilerThread.thread.IsAlive) { yield return null; }
				ErrorMessages.ResetMessages(); // its messages are not this compile's
			}

			// empty/blank input management
			if(string.IsNullOrEmpty(_input.Trim())) {
				SetResultEmpty();
				yield return null;
				yield break;
			}

			CompilerThread.jobFinalized	= false;
			CompilerThread.jobRunning	= true;
			CompilerThread.jobError		= false;
			CompilerThread.inputCode	= _input;

			CompilerThread.thread = new Thread(CompilerThread.Execute);
			CompilerThread.thread.Start();


			// wait for thread to finish
			bool compileFailed = false;
			// 1000 polls of 0.1 s of real time give a 100 s limit in the editor, twice the command
			// line one.
			for(int i=0; i < 1000; ++i) {
				yield return new WaitForSecondsRealtime(0.1f);
				if(CompilerThread.jobError) {
					compileFailed = true;
					break;
				} else if(CompilerThread.jobFinalized) {
					break;
				}
			}

			// On a compile error the output panel stays empty and only the error panel is filled
			// below.
			if(!compileFailed) {
				if(!CompilerThread.jobFinalized) { // timeout
					CompilerThread.thread.Interrupt(); // stop the thread
					CompilerThread.outputCode = new List<string>();
					ErrorMessages.ResetMessages();
					ErrorMessages.App_LogError("Compilation stopped by timeout after 100 secs.");
					ErrorMessages.App_LogError("This may indicate that the script has too much structure or syntax errors.");
					CompilerThread.jobError = true;
				}

				// write output code
				StringBuilder sb = new StringBuilder();
				int lines = 0;
				foreach (string line in CompilerThread.outputCode) {
					sb.AppendFormat("{0}\n", line);
					++lines;
				}

				yield return null; // give threads a chance to run

				if(lines >= 128) {
					ErrorMessages.App_LogWarningFormat("Codegen: The compiled code contains {0} lines. You may need to optimized it, reduce variables, avoid use functions, etc. or delegate part of the code to another IC.", lines);
				}

				sb.AppendFormat("# Compiled at {0} by Synenix's Basic10.\n", System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") );
				if(sb.Length == 0) { sb.Append(" "); }

				outputTextEditor.PrepareForChanges();
				outputTextEditor.SetText( sb.ToString() );

				yield return null; // give threads a chance to run
			}

			// Status choice: no messages and a nonzero time is green; no messages and zero time
			// shows a blank panel; messages with jobError are red; messages without jobError, such
			// as only the 128-line warning, are orange.
			string str = ErrorMessages.getAllErrors();
			if(str.Length == 0) {
				if(CompilerThread.executionTime > 0) {
					str = string.Format("Compilation successful :) great job! ({0:N0}ms)", CompilerThread.executionTime);
					SetResultOK();
				} else {
					str = " ";
				}
			} else {
				if(CompilerThread.jobError) {
					SetResultError();
				} else {
					SetResultWarn();
				}
			}

			errorsTextEditor.PrepareForChanges();
			errorsTextEditor.SetText(str);

			yield return null; // give threads a chance to run
		}

		private IEnumerator CheckVersion() {
			using UnityWebRequest www = UnityWebRequest.Get(versionFileURL);
			yield return www.SendWebRequest();

			if (www.result != UnityWebRequest.Result.Success) {
				errorsTextEditor.PrepareForChanges();
				errorsTextEditor.SetText("Unable to check new compiler version online.");
				
			} else {
				// Exact string comparison, so any difference in the downloaded text, whitespace
				// included, shows the popup.
				if(www.downloadHandler.text != currentVersion.stringValue) {
					newVersionPopup.SetActive(true);
				}
			}
		}

		/// <summary>
		/// Shared by the main thread and one worker thread: the main thread sets inputCode and the
		/// flags before starting it, and the worker writes outputCode, executionTime and the flags
		/// when done.
		/// </summary>
		static class CompilerThread {
			public static Thread thread;

			public static bool jobRunning		= false;
			/// <summary>
			/// Starts true so that, before any compile has run, no job reads as in progress.
			/// </summary>
			public static bool jobFinalized		= true;
			public static bool jobError			= false;

			public static string inputCode		= "";
			public static List<string> outputCode	= new List<string>();

			public static float executionTime	= 0;

			/// <summary>
			/// Pipeline stages run in order: meta, tokenizer, lexer, parser, translator, then
			/// optimizer and codegen. A null or empty result from any of the first four drops to
			/// the shared error path below.
			/// </summary>
			public static void Execute() {
				try {
					System.Diagnostics.Stopwatch stopWatch = System.Diagnostics.Stopwatch.StartNew();

					executionTime = 0;

					// Meta programmer - first pass, special comments
					List<ReferencedString> output_meta = Compiler.Meta.ProcessCode(inputCode);
					if(output_meta != null && output_meta.Count != 0) {

						// Tokenizer long strings and structures, stage 1
						List<Compiler.ProgramNode> output_nodeList = Compiler.Tokenizer.ProcessInputString(output_meta);
						if(output_nodeList != null && output_nodeList.Count != 0) {

							// Lexer simple tokenizer, stage 2
							output_nodeList = Compiler.Lexer.ProcessNodes(output_nodeList);

							// Parser error checker, stage 3
							Compiler.ProgramNode rootNode;
							if(output_nodeList != null && output_nodeList.Count != 0 && Compiler.Parser.ParseNodes(output_nodeList, out rootNode)) {

								// Native IC10 Translation, stage 4
								// Then generate final code
								List<ReferencedString> output_NativeTranslator;
								List<ReferencedString> output_AssemblyState;

								// A translator failure still finishes the job and records its time
								// here, but jobError makes the polling coroutine treat it as
								// failed and skip the output.
								if(!Compiler.Translator.TranslateNodes(rootNode, out output_NativeTranslator)) {
									jobError = true;
								} else if(intermediateCodeMode) {
									outputCode = output_NativeTranslator.ToStringList();
								
								} else {
									output_NativeTranslator = Compiler.Optimizer.OptimizeCode(output_NativeTranslator);

									output_AssemblyState = Compiler.Codegen.GenerateFinalCode(output_NativeTranslator);
									outputCode = output_AssemblyState.ToStringList();
								}

								// jobFinalized is set only after outputCode is assigned, so a poll
								// that sees it can read the finished output.
								jobFinalized = true;
								jobRunning	= false;

								stopWatch.Stop();
								executionTime = (float)stopWatch.Elapsed.TotalMilliseconds;

								return;
							}
						}
					}

					jobError		= true;
					jobFinalized	= true;
					jobRunning		= false;

					stopWatch.Stop();
					executionTime = (float)stopWatch.Elapsed.TotalMilliseconds;

				} catch(Exception e) {
					ErrorMessages.LogError(e.Message);
					jobError		= true;
					jobFinalized	= true;
					jobRunning		= false;
					executionTime	= 0;

				}
			}
		}


		// =================================================================================
		// ===============================================================================
		// =================================================================================
		// Sprites Management

		void SetResultGenerating() {
			// The loading animation and the result image are never visible at the same time; every
			// state method below turns the animation off, and all of them except SetResultEmpty
			// show the image in a given colour.
			loadingAnimation.SetActive(true);
			compilerResult.gameObject.SetActive(false);
		}

		void SetResultEmpty() {
			loadingAnimation.SetActive(false);
			compilerResult.gameObject.SetActive(false);
		}

		void SetResultOK() {
			loadingAnimation.SetActive(false);
			compilerResult.gameObject.SetActive(true);
			compilerResult.color = compilerResult_Green;
		}

		void SetResultWarn() {
			loadingAnimation.SetActive(false);
			compilerResult.gameObject.SetActive(true);
			compilerResult.color = compilerResult_Orange;
		}

		void SetResultError() {
			loadingAnimation.SetActive(false);
			compilerResult.gameObject.SetActive(true);
			compilerResult.color = compilerResult_Red;
		}
	}
}
