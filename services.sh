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
    export EVLEVIA_STORAGE_CONNECTION="DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:$AZURITE_PORT/devstoreaccount1;"
}

# npm packages (Azurite), NuGet packages and the build, then Azurite.
prepare() {
    npm ci --no-audit --no-fund --loglevel=error
    dotnet build EvleVia.sln
    start_azurite
}
