#!/usr/bin/env bash
# Sign-in stand-in: the service that issues the API's tokens is not part of this program. This prints an
# RS256 JWT for a tenant and roles, signed with the dev key beside it, whose public key, issuer and audience
# are those of src/appsettings.json (JwtConfig). Usage: stubs/token.sh TENANT_GUID ROLE...
set -e
tenant=$1
shift
base64url() { openssl base64 -A | tr '+/' '-_' | tr -d '='; }
roles=$(printf '"%s",' "$@")
now=$(date +%s)
header=$(printf '{"alg":"RS256","typ":"JWT"}' | base64url)
payload=$(printf '{"iss":"arc-sign-in","aud":"arc-solr-api","tenant_id":"%s","role":[%s],"nbf":%d,"exp":%d}' "$tenant" "${roles%,}" "$now" $((now + 3600)) | base64url)
signature=$(printf '%s.%s' "$header" "$payload" | openssl dgst -sha256 -sign "$(dirname "$0")/dev-key.pem" | base64url)
echo "$header.$payload.$signature"
