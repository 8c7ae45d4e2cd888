using System;
using UnityEngine;

namespace Moonmail2
{
    // Finds the online service address and builds the REST URLs from it. One source of
    // truth: the WebSocket room route derives from this same origin, so the two can't
    // disagree the way a separate pair of URLs could.
    //
    // Lookup order: an explicit launch argument and the MOONMAIL_ONLINE_URL environment
    // variable (a tester can point one copy at a different service), then the
    // Resources/MM2OnlineService.json file in the build. The address is not secret;
    // anything that can launch the game can read it.
    //
    // Loopback ws:// is accepted for local testing only; every shipping build must use
    // wss://. URL shape: {origin}/v1/rooms, {origin}/v1/rooms/{code}, {origin}/v1/open-rooms.
    public static class MM2OnlineConfig
    {
        /// <summary>
        /// Resource, environment variable and launch-argument names are read by name outside the
        /// code, so renaming any of them silently disconnects that source.
        /// </summary>
        public const string ResourceName = "MM2OnlineService";
        public const string EnvironmentVariable = "MOONMAIL_ONLINE_URL";
        public const string Argument = "--moonmail-online-url=";

        public static bool TryGetServiceUri(out Uri uri, out string error)
        {
            string text = null;
            try
            {
                string[] arguments = Environment.GetCommandLineArgs();
                foreach (string argument in arguments)
                {
                    // No break: when the argument is given more than once, the last one wins.
                    if (argument.StartsWith(Argument, StringComparison.Ordinal))
                        text = argument.Substring(Argument.Length);
                }
                // An empty argument value counts as absent, so the environment variable is still
                // consulted.
                if (string.IsNullOrEmpty(text))
                    text = Environment.GetEnvironmentVariable(EnvironmentVariable);
            }
            catch (Exception)
            {
                // Reading launch arguments or the environment can throw on restricted platforms;
                // treat that as unset and fall back to the bundled file.
                text = null;
            }

            if (string.IsNullOrEmpty(text))
            {
                TextAsset asset = Resources.Load<TextAsset>(ResourceName);
                if (asset != null)
                {
                    try
                    {
                        FileData data = JsonUtility.FromJson<FileData>(asset.text);
                        text = data == null ? null : data.serviceUrl;
                    }
                    catch (Exception)
                    {
                        text = null;
                    }
                }
            }

            if (string.IsNullOrEmpty(text))
            {
                uri = null;
                error = "Online play isn't set up in this build (no service address).";
                return false;
            }
            return Validate(text, out uri, out error);
        }

        public static bool Validate(string text, out Uri uri, out string error)
        {
            uri = null;
            error = "";
            Uri candidate;
            // Trim tolerates stray whitespace or a newline around a pasted or file-supplied
            // address.
            if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out candidate))
            {
                error = "The online service address is not a valid URL.";
                return false;
            }
            bool loopback = candidate.IsLoopback;
            if (candidate.Scheme != "wss" && !(candidate.Scheme == "ws" && loopback))
            {
                error = "The online service must use wss:// (ws:// only for localhost).";
                return false;
            }
            // A bare origin parses with AbsolutePath "/"; every route below is a rooted path that
            // would discard any path here anyway.
            if (!string.IsNullOrEmpty(candidate.UserInfo) || !string.IsNullOrEmpty(candidate.Query) ||
                !string.IsNullOrEmpty(candidate.Fragment) || candidate.AbsolutePath != "/")
            {
                error = "The online service address must be a bare origin with no credentials, path or query.";
                return false;
            }
            if (candidate.Host.IndexOf("REPLACE-WITH", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                error = "Online play isn't set up in this build (placeholder service address).";
                return false;
            }
            uri = candidate;
            return true;
        }

        // Room endpoint: create / join by code. {service}/v1/rooms creates; with a code,
        // joins it; open=1 publishes the room in the browsable list.
        public static Uri Rooms(Uri service, string code)
        {
            return Rooms(service, code, false);
        }
        public static Uri Rooms(Uri service, string code, bool open)
        {
            // The open flag only applies when creating; with a code it is ignored.
            string path = code != null ? "/v1/rooms/" + code : (open ? "/v1/rooms?open=1" : "/v1/rooms");
            return new Uri(service, path);
        }

        // The WebSocket origin re-expressed for REST: same host and port, http(s) scheme.
        public static Uri HttpOrigin(Uri service)
        {
            return new UriBuilder(service)
            {
                Scheme = service.Scheme == "ws" && service.IsLoopback ? "http" : "https",
                Port = service.IsDefaultPort ? -1 : service.Port
            }.Uri;
        }

        // Open-room list for a given build/protocol, optionally excluding a code.
        public static Uri OpenRooms(Uri service, string build, int protocol, string exclude)
        {
            // A null build is sent as an empty value; the protocol is an int and needs no
            // escaping.
            string path = "/v1/open-rooms?build=" + Uri.EscapeDataString(build ?? "") +
                          "&protocol=" + protocol;
            if (!string.IsNullOrEmpty(exclude))
                path += "&exclude=" + Uri.EscapeDataString(exclude);
            return new Uri(HttpOrigin(service), path);
        }

        [Serializable]
        private sealed class FileData
        {
            public string serviceUrl;
        }
    }
}
