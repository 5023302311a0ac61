/*
 * Wraps the Windows mpr.dll networking API for the converter. It finds the UNC path behind a
 * mapped drive letter, asks Windows to connect to a UNC path with the current user's default
 * credentials, and tests whether a directory exists without letting exceptions escape. The enums
 * and constants mirror the values of the native NETRESOURCE fields.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;


namespace CCCSV2XML
{
    /// <summary>
    /// リソースの列挙のモード
    /// </summary>
    internal enum ResourceScope
    {
        RESOURCE_CONNECTED = 0x00000001,
        RESOURCE_GLOBALNET = 0x00000002,
        RESOURCE_REMEMBERED  = 0x00000003,
        RESOURCE_RECENT = 0x00000004,
        RESOURCE_CONTEXT = 0x00000005
    }

    /// ネットワークリソースの種類
    internal enum ResourceType
    {
        RESOURCETYPE_ANY  = 0x00000000,
        RESOURCETYPE_DISK  = 0x00000001,
        RESOURCETYPE_PRINT  = 0x00000002,
        RESOURCETYPE_RESERVED = 0x00000003
    }

        
    /// ネットワークリソースの利用形態
    internal enum  ResourceUsage
    {
        RESOURCEUSAGE_CONNECTABLE  = 0x00000001,
        RESOURCEUSAGE_CONTAINER   = 0x00000002,
        RESOURCEUSAGE_NOLOCALDEVICE  = 0x00000004,
        RESOURCEUSAGE_SIBLING  = 0x00000008,
        RESOURCEUSAGE_ATTACHED  = 0x00000010,
        RESOURCEUSAGE_ALL  = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),
    }

    /// ネットワークリソースの表示形式
    internal enum ResourceDisplayType
    {
        RESOURCEDISPLAYTYPE_GENERIC  = 0x00000000,
        RESOURCEDISPLAYTYPE_DOMAIN  = 0x00000001,
        RESOURCEDISPLAYTYPE_SERVER  = 0x00000002,
        RESOURCEDISPLAYTYPE_SHARE  = 0x00000003,
        RESOURCEDISPLAYTYPE_FILE = 0x00000004,
        RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
        RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
        RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
        RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
        RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
        RESOURCEDISPLAYTYPE_TREE  = 0x0000000a,
        RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000b
    }

    public class WNetUse
    {

        public WNetUse()
        {
        }
        /// <summary>
        ///    公開定数
        /// </summary>
        public const int RESOURCETYPE_ANY  = 0x00000000;
        public const int RESOURCETYPE_DISK  = 0x00000001;
        public const int RESOURCETYPE_PRINT = 0x00000002;
        public const int RESOURCETYPE_RESERVED  = 0x00000008;

        public const int RESOURCEUSAGE_CONNECTABLE  = 0x00000001;
        public const int RESOURCEUSAGE_CONTAINER  = 0x00000002;
        public const int RESOURCEUSAGE_NOLOCALDEVICE  = 0x00000004;
        public const int RESOURCEUSAGE_SIBLING  = 0x00000008;
        public const int RESOURCEUSAGE_ATTACHED  = 0x00000010;
        public const int RESOURCEUSAGE_ALL  = 0x00000013;


        /// <summary>
        ///    公開メソッド
        /// </summary>

        /// <summary>
        /// 指定したローカルディレクトリ名ＤＳが属しているローカルドライブに向ネットワークパスを求める
        /// </summary>
        public  string GetNetPathFromLocalDevice(string localPath)
        {
            // The buffer holds 1024 characters and its capacity is passed as the size. Any nonzero
            // result from WNetGetConnection, such as for an unmapped drive, returns an empty
            // string instead of throwing.
            System.Text.StringBuilder retval = new System.Text.StringBuilder(1024);

            int len = retval.Capacity;

            if (WNetGetConnection(localPath, retval, ref len) != 0)
            {
                return "";
            }

            return retval.ToString();

        }

        /// <summary>
        /// no provider がエラーで起動された時、登録していないネットワークディレクトリである
        /// </summary>
        public int Connect (string networkPath) 
        {

            // Only the remote name carries the target. An empty local name asks for a connection
            // without a drive letter.
            NETRESOURCE nr = new NETRESOURCE();

            nr.dwScope = (int)ResourceScope.RESOURCE_GLOBALNET;

            nr.dwType = RESOURCETYPE_ANY;

            nr.dwDisplayType = (int)ResourceDisplayType.RESOURCEDISPLAYTYPE_GENERIC;

            nr.dwUsage = RESOURCEUSAGE_CONTAINER;

            nr.dwUsage = RESOURCEUSAGE_CONNECTABLE;

            nr.lpComment = "";

            nr.lpLocalName = "";

            nr.lpProvider = "";

            nr.lpRemoteName = networkPath;

            nr.lpComment = null;

            // Null password and user name mean the current user's credentials, and flags 0 adds no
            // options. The Win32 result code is returned unchanged, 0 on success.
            return WNetAddConnection2(ref nr, null, null, 0);

        }

        /// <summary>
        /// ネットワークディレクトリ存在チェック
        /// </summary>
        public bool DirectoryExists(String dir)
        {
            // Directory.Exists already gives false for null, empty or invalid paths. The catch
            // also maps any other exception to false.
            bool flag;

            try
            {
                flag = Directory.Exists(dir);
            }
            catch
            {
                flag = false;
            }
            return flag;
        }


        /// <summary>
        ///    非公開API定義
        /// </summary>


        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2", CharSet = CharSet.Auto)]
		private static extern int WNetAddConnection2(ref NETRESOURCE netResource,string password,string username,int flags);


        /// <summary>
        /// No CharSet is given, so strings here are marshalled as ANSI, unlike WNetAddConnection2
        /// which uses Auto.
        /// </summary>
        [DllImport("mpr.dll")]
		private static extern int WNetGetConnection(string localName,System.Text.StringBuilder remoteName,ref int bufferSize);

        /// <summary>
        ///    ネットワーク情報構造体
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct NETRESOURCE
        {
            /// このメンバは dwUsage に RESOURCEUSAGE_CONTAINER 指定することによって
            /// ネットワークの次の階層を意味している。
            /// この構造体の lpLemoteName メンバにサーバ名を入れ ( 一番先頭の資源名 ) 、
            /// dwUsage に RESOURCEUSAGE_CONTAINER を入れる。
            /// 次の階層を意味しているのでdwType は指定しない。
            /// 一番先頭は dwScope に RESOURCE_GLOBALNET を指定することで、
            /// システム上にあるネットワーク接続されたサーバリストが取得される。
	        public int dwScope;

            /// リソースの種別を指定
            /// ディスク、プリンタ、共有フォルダの３種
            /// 指定することでそれぞれ種別のリストが取得される。
	        public int dwType;

	        /// <summary>
	        /// Field order must stay as declared, because sequential layout maps these fields onto
	        /// the native NETRESOURCE structure.
	        /// </summary>
	        public int dwDisplayType;
	        public int dwUsage;
	        public string lpLocalName;
	        public string lpRemoteName;
	        public string lpComment;
	        public string lpProvider;
        }

    }
}
