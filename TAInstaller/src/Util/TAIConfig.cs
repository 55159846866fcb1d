using CommonHelperLibrary.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using TAInstaller.Helpers;
using System.Net;

namespace TAInstaller.Util
{
	/// <summary>
	/// This class is singleton and is used to hold json object for 
	/// TAI Config downloaded if available, else loaded from the locally cached config file.
	/// </summary>
	internal sealed class TAIConfig
	{
		/// <summary>
		/// Lazy's default mode runs the constructor once even under concurrent first calls.
		/// </summary>
		private static readonly Lazy<TAIConfig> _taiConfigInstance = new Lazy<TAIConfig>(() => { return new TAIConfig(); });
		private static readonly object obj = new object();
		private bool _IsdownloadedConfigAvailable = false;
		/// <summary>
		/// Static although other state is per instance; only one instance is ever created.
		/// </summary>
		private static JObject _jsonObject = null;
		private JObject _cachedConfig = null; // stores the cached(shipped/previously downloaded) config

		/// <summary>
		/// <see cref="FileSystemUtils"/> object for TAIconfig.json
		/// </summary>
		public readonly FileSystemUtils TaiConfigFileUtils;

		/// <summary>
		/// <see cref="FileInfo"/> object for TAIconfig.json
		/// </summary>
		public FileInfo TaiConfigFileInfo
		{
			// A fresh, refreshed FileInfo each time, so Exists reflects the disk at the moment of
			// the call.
			get { var currentFileInfo = new FileInfo(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "taiconfig.json")); currentFileInfo.Refresh(); return currentFileInfo; }
		}


		private TAIConfig()
		{
			TaiConfigFileUtils = new FileSystemUtils(TaiConfigFileInfo);
			// Failures here leave _cachedConfig null instead of throwing out of the singleton.
			ReadLocalConfgData();
		}

		/// <summary>
		/// Returns the only instance for <see cref="TAIConfig"/> class
		/// </summary>
		/// <returns><see cref="TAIConfig"/></returns>
		public static TAIConfig GetInstance()
		{
			if (_taiConfigInstance != null) return _taiConfigInstance.Value;
			lock (obj)
			{
				return _taiConfigInstance.Value;
			}
		}
		
		/// <summary>
		/// Returns the Downloaded TAI-Config file.
		/// </summary>
		/// <returns></returns>
		public JObject GetJsonObject()
		{
			return _jsonObject;
		}

		/// <summary>
		/// Reads local data if exists.
		/// </summary>
		private void ReadLocalConfgData()
		{
			try
			{
				Log.Info("Load local TAI-Config data");
				string localContent = GetCachedConfig();
				_cachedConfig = Load(localContent);
			}
			catch (Exception exception)
			{
				Log.Info("Error while reading local TAI-Config data." + "Error :: " + exception.Message);
				_cachedConfig = null;
			}
		}

		/// <summary>
		/// Loads json object by injecting the string input
		/// </summary>
		/// <param name="taiConfigJsonInString"> string input</param>
		private void LoadJsonObject(string taiConfigJsonInString)
		{
			// Precedence: downloaded text, then the cache, then nothing. The flag is also set when
			// only the cache is used.
			if (!string.IsNullOrEmpty(taiConfigJsonInString))
			{
				Log.Info("Using downloaded TAI-Config");
				_jsonObject = JObject.Parse(taiConfigJsonInString);
				_IsdownloadedConfigAvailable = true;
			}
			else if (_cachedConfig != null)
			{
				// The cache written by StoreCacheConfig wraps the config under "config"; a signed
				// plain file has no wrapper and is used whole.
				JObject content = _cachedConfig.ContainsKey("config") ? _cachedConfig.GetValue("config") as JObject : _cachedConfig;
				_jsonObject = content;
				_IsdownloadedConfigAvailable = true;
			}
			else
			{
				_IsdownloadedConfigAvailable = false;
				Log.Info("Config not available");
			}
		}

		/// <summary>
		/// Check if Downloaded config file available
		/// </summary>
		/// <returns>true if TAI-Config exists</returns>
		public bool IsDownloadedConfigAvailable()
		{
			Log.Info(string.Format("ISConfigAvailable {0}", _IsdownloadedConfigAvailable));
			if (_IsdownloadedConfigAvailable)
			{
				return true;
			}
			return false;
		}

		public void LoadJStringObject(string downloadUrl)
		{
			try
			{
				// An empty URL skips the download and falls back to the cache.
				string taiConfigJsonInString = string.IsNullOrEmpty(downloadUrl) ? string.Empty : DownloadConfig(downloadUrl);
				LoadJsonObject(taiConfigJsonInString);
			}
			catch (FileNotFoundException filenotFoundError)
			{
				Log.Info(@"Exception reading file from path '" + TaiConfigFileInfo.FullName + @"'." + filenotFoundError.Message);
				throw filenotFoundError;
			}
			catch (Exception generalError)
			{
				Log.Info(@"Exception downloading " + TaiConfigFileInfo.Name + @" from cloud." + generalError.Message);
				throw generalError;
			}
		}

		private string DownloadConfig(string downloadUrl)
		{
			string config = string.Empty;
			try
			{
				// Downloads only when no cached hash exists or the meta store hash is present and
				// differs; otherwise the cache is kept.
				string headerHash = MetaStoreHelper.GetMetaData("taiconfig-contenthash-v1", false);
				string localHash = _cachedConfig?.GetValue("hash")?.ToString();
				if (string.IsNullOrEmpty(localHash))
				{
					Log.Info("Local hash not found; File doesn't exist. Download first time: " + true);
				}
				else if (string.IsNullOrEmpty(headerHash) || headerHash.Equals(localHash))
				{
					Log.Info("using local file as either header value not found or it is same as local hash");
					return config;
				}

				WebResponse response = DownloadManager.DownloadTAIConfig(downloadUrl, "GET");
				if (response == null)
					return config;
				string jsonContent = string.Empty;
				using (var streamReader = new StreamReader(response.GetResponseStream()))
				{
					jsonContent = streamReader.ReadToEnd();
				}
				var signatureHelper = new SignatureHelper("", Constants.INSTALLER_PUBLIC_KEY);

				// The body must be content, CRLF, signature verifying against
				// INSTALLER_PUBLIC_KEY; only the content is kept.
				config = signatureHelper.RemoveSignature(jsonContent);
				if (string.IsNullOrEmpty(config))
				{
					throw new Exception("TAIConfig json signed error.");
				}
				// The stored hash comes from the response header; the next run compares it with
				// the meta store value.
				headerHash = response.Headers[MetaStoreHelper.CloudMetaName("contenthash")];
				StoreCacheConfig(config, headerHash);
			}
			catch (Exception exception)
			{
				// Every failure ends here with an empty result, so the caller falls back to the
				// cache; a verified config is still returned if only caching failed.
				Log.Info("Unable to load, embedded content hash will be used", exception.Message);
			}
			return config;
		}

		private string GetCachedConfig()
		{
			string localContent = string.Empty;
			if (TaiConfigFileInfo.Exists)
			{
				try
				{
					// A decryption failure is logged and yields an empty string, which Load treats
					// as no cache.
					localContent = CryptoUtils.DecryptString(TaiConfigFileUtils.ReadToEnd());
				}
				catch (Exception exp)
				{
					Log.Info("An exception occured during Local TAIConfigFile load. " + TaiConfigFileInfo.FullName + " Error Message: " + exp.Message, exp);
				}
			}
			else
			{
				Log.Info("Local TAIconfig file was not found on temporary application folder.Aborting installation " + TaiConfigFileInfo.FullName);
			}
			return localContent;
		}

		private void StoreCacheConfig(string configContent, string headerHash)
		{
			try
			{
				// Cache format: compact {"config":…, "hash":…}, then encrypted; hash is null when
				// the header was absent.
				var signatureDetails = new JObject
				{
					["config"] = JObject.Parse(configContent),
					["hash"] = headerHash
				}.ToString(Formatting.None);
				TaiConfigFileUtils.WriteAllText(CryptoUtils.EncryptString(signatureDetails));
				Log.Info("TAIConfig json loaded");
			}
			catch (System.Exception exception)
			{
				Log.Info("cannot cache config. Reason: " + exception.Message);
				throw exception;
			}
		}
		private JObject Load(string content)
		{
			if (string.IsNullOrEmpty(content))
			{
				return null;
			}
			var configText = content;
			// Text containing both words is taken as the cache wrapper; other text must verify, or
			// RemoveSignature returns empty and JObject.Parse throws.
			if (!content.Contains("config") || !content.Contains("hash"))
			{
				SignatureHelper rsaProvider = new SignatureHelper("", Constants.INSTALLER_PUBLIC_KEY);
				configText = rsaProvider.RemoveSignature(content);
			}
			return JObject.Parse(configText);
		}

		/// <summary>
		/// Reads and returns an int value from the json object for the input JSON path if available
		/// elseif returns null
		/// </summary>
		/// <param name="path"> input JSON Path </param>
		/// <returns>
		///  returns an int value if available
		///  or returns null if the integer value is not found for the path
		/// </returns>
		public int? ReadInt(string path)
		{
			if (_jsonObject == null) return null;
			var token = _jsonObject.SelectToken(path);
			// Only JSON integers count; "5" as a string gives null, and a value beyond int range
			// throws OverflowException.
			if (token == null || token.Type != JTokenType.Integer)
			{
				return null;
			}
			return (int)token;
		}

		/// <summary>
		/// Reads and returns a Boolean value from the json object for the input JSON path if available
		/// elseif returns null
		/// </summary>
		/// <param name="path">input JSON path</param>
		/// <returns></returns>
		public bool? ReadBool(string path)
		{
			if (_jsonObject == null) return null;
			var token = _jsonObject.SelectToken(path);
			if (token == null || token.Type != JTokenType.Boolean)
			{
				return null;
			}
			return (bool)token;
		}

		public List<T> ReadList<T>(string jsonPath)
		{
			if (_jsonObject != null)
			{
				var token = _jsonObject.SelectToken(jsonPath);
				if (token != null && token.Type == JTokenType.Array)
				{
					return token.ToObject<List<T>>();
				}
				return null;
			}
			return null;
		}

		/// <summary>
		/// Reads and returns a string value from the json object for the input JSON path if available
		/// elseif returns null
		/// </summary>
		/// <param name="path">input JSON path</param>
		/// <returns></returns>
		public string ReadString(string path)
		{
			if (_jsonObject == null) return null;
			var token = _jsonObject.SelectToken(path);
			if (token == null || token.Type != JTokenType.String)
			{
				return null;
			}
			return token.ToString();
		}

		public T ReadObject<T>(string path)
		{
			if (_jsonObject != null)
			{
				var token = _jsonObject.SelectToken(path);
				if (token != null)
				{
					// A missing path gives default(T), e.g. 0 or false, indistinguishable from a
					// stored value.
					return token.ToObject<T>();
				}
			}
			return default(T);
		}
		/// <summary>
		/// Reads and returns a object from the json object for the input JSON path if available
		/// elseif returns null
		/// </summary>
		/// <param name="path">input JSON path</param>
		/// <returns>
		///  returns the token if available
		///  or returns null if no token is found for the path
		/// </returns>
		public object ReadObject(string path)
		{
			if (_jsonObject != null)
			{
				// Returns the live token, so changing it changes the shared config.
				return _jsonObject.SelectToken(path);
			}
			return null;
		}
	}
}
