# Stand-in for Get-AuthenticodeSignature, which PowerShell has on Windows only: osslsigncode checks
# the file's Authenticode signature, and the signer's certificate is read from its signature block.
function Get-AuthenticodeSignature([string]$LiteralPath) {
    $out = osslsigncode verify -in $LiteralPath 2>&1 | Out-String
    if ($LASTEXITCODE -eq 0) { $status = 'Valid' }
    elseif ($out -match 'No signature found') { return [pscustomobject]@{ Status = 'NotSigned'; SignerCertificate = $null } }
    else { $status = 'HashMismatch' }
    $tmp = New-Item -ItemType Directory (Join-Path ([IO.Path]::GetTempPath()) ([IO.Path]::GetRandomFileName()))
    $der = "$tmp/signature.der"
    try {
        osslsigncode extract-signature -in $LiteralPath -out $der 2>&1 | Out-Null
        $cms = New-Object Security.Cryptography.Pkcs.SignedCms
        $cms.Decode([IO.File]::ReadAllBytes($der))
        if ($status -ne 'Valid') {
            # a signature that verifies against its own certificates is intact, its root untrusted, as Windows reports it
            Set-Content "$tmp/chain.pem" ($cms.Certificates | ForEach-Object { $_.ExportCertificatePem() })
            osslsigncode verify -CAfile "$tmp/chain.pem" -in $LiteralPath 2>&1 | Out-Null
            if ($LASTEXITCODE -eq 0) { $status = 'UnknownError' }
        }
        [pscustomobject]@{ Status = $status; SignerCertificate = $cms.SignerInfos[0].Certificate }
    }
    finally { Remove-Item $tmp -Recurse }
}
