# Shared by test.sh and start.sh: installs and builds, and runs Azurite on
# 127.0.0.1:$AZURITE_PORT (10000), stopped with the script.
PIDS=()
AZURITE_PORT=${AZURITE_PORT:-10000}
# Azurite closes its server on TERM but keeps running, so the services are killed outright.
trap 'kill -9 "${PIDS[@]}" 2>/dev/null || true' EXIT

wait_port() {
    for _ in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "nothing answers on port $1" >&2
    return 1
}

start_azurite() {
    node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort "$AZURITE_PORT" --inMemoryPersistence --skipApiVersionCheck --silent &
    PIDS+=($!)
    wait_port "$AZURITE_PORT"
    # Azurite's well-known development account.
    local key="Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw=="
    export EVLEVIA_STORAGE_CONNECTION="DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=$key;BlobEndpoint=http://127.0.0.1:$AZURITE_PORT/devstoreaccount1;"
    # The app uploads tracker photos only into an existing container, and Azurite starts empty:
    # the container is created with a request signed by the account key.
    node -e '
const [port, key] = process.argv.slice(1), acc = "devstoreaccount1", name = "evo-mobile-app-pics", date = new Date().toUTCString();
const sig = require("crypto").createHmac("sha256", Buffer.from(key, "base64")).update(["PUT", "", "", "", "", "", "", "", "", "", "", "",
    `x-ms-date:${date}\nx-ms-version:2021-08-06`, `/${acc}/${acc}/${name}\nrestype:container`].join("\n")).digest("base64");
fetch(`http://127.0.0.1:${port}/${acc}/${name}?restype=container`, { method: "PUT",
    headers: { "x-ms-date": date, "x-ms-version": "2021-08-06", Authorization: `SharedKey ${acc}:${sig}` } })
    .then(r => { if (r.status != 201) throw new Error(`container ${name}: HTTP ${r.status}`); });
' "$AZURITE_PORT" "$key"
}

# npm packages (Azurite), NuGet packages and the build, then Azurite.
prepare() {
    npm ci --no-audit --no-fund --loglevel=error
    dotnet build EvleVia.sln
    start_azurite
}
