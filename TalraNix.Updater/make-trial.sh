#!/usr/bin/env bash
# 生成试用升级的目录 ${1:-/tmp/tnx-trial}：install/ 是装有旧版假客户端(1.0.0.0)和用户数据的安装目录，
# update.zip 是含新版假客户端(1.1.0.0)的升级包。假客户端只是运行 2 分钟的空程序。
set -euo pipefail
T=${1:-/tmp/tnx-trial}
rm -rf "$T"; mkdir -p "$T/install/data" "$T/install/brand" "$T/pkg"
client() { # $1 = 版本, $2 = 输出的 exe
  echo "[assembly: System.Reflection.AssemblyVersion(\"$1\")] class P { static void Main() { System.Threading.Thread.Sleep(120000); } }" > "$T/client.cs"
  mcs -out:"$2" "$T/client.cs"
}
client 1.0.0.0 "$T/install/talranix.Client.exe"
echo old > "$T/install/readme.txt"
echo '{"width":58}' > "$T/install/receipt_config.json"
echo db > "$T/install/data/offline.db"
echo '{"productName":"TalraNix"}' > "$T/install/brand/oem.json"
client 1.1.0.0 "$T/pkg/talranix.Client.exe"
echo new > "$T/pkg/readme.txt"
(cd "$T/pkg" && zip -qr "$T/update.zip" .)
echo "$T/install  $T/update.zip"
