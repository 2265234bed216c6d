/*
 * Reads the Authenticode signature embedded in a PE file and returns it as plain objects: signer
 * certificate, digest algorithm name, countersignature times and one level of nested signature.
 * GetAuthenticodeSignatures asks crypt32 to open the file's embedded PKCS#7 message, copies the
 * encoded bytes out with CryptMsgGetParam and decodes them with SignedCms. ExtractSignaturesInfo
 * builds one entry per signer, decoding a nested signature found in the signer's unsigned
 * attributes as a second SignedCms. GetTimestamps collects signing times from each signer's
 * countersigners. Every failure is written to the console and becomes a null result, and the
 * native handles are released on every path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace WinUtils
{
    /// <summary>
    /// Authenticode 서명 정보 (주서명 + 타임스탬프 + 중첩 서명)
    /// </summary>
    public class AuthenticodeSignatureInfo
    {
        /// <summary>
        /// Null when the signer's certificate is not among the certificates carried in the message.
        /// </summary>
        public X509Certificate2 SignerCertificate { get; set; }
        /// <summary>
        /// The friendly name of the digest algorithm's OID, for example sha256.
        /// </summary>
        public string DigestAlgorithm { get; set; }
        /// <summary>
        /// Null when the signer has no nested-signature attribute; a nested entry never gets its
        /// own NestedSignature, so only one level is represented.
        /// </summary>
        public AuthenticodeSignatureInfo NestedSignature { get; set; }
        /// <summary>
        /// Filled by GetTimestamps, so it is an empty array, not null, when no countersigner
        /// carries a signing time.
        /// </summary>
        public TimestampInfo[] TimeStamps { get; set; }
    }

    /// <summary>
    /// 서명 타임스탬프 정보(서명자, 서명 시간)
    /// </summary>
    public class TimestampInfo
    {
        public X509Certificate2 Certificate { get; set; }
        /// <summary>
        /// Already converted to machine-local time by GetTimestamps.
        /// </summary>
        public DateTime SigningTime { get; set; }
    }

    /// <summary>
    /// Authenticode 파일의 서명 구조 분석(주서명, 타임스탬프서명, 중첩서명)
    /// </summary>
    public class AuthenticodeSignatureEx
    {
        #region WinAPI P/Invoke

        // CryptQueryObject 상수
        private const int CERT_QUERY_OBJECT_FILE = 1;
        /// <summary>
        /// Restricts the query to signatures embedded in the file itself, so a file without an
        /// embedded signature makes CryptQueryObject fail and the method returns null.
        /// </summary>
        private const int CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED = 0x0400;
        private const int CERT_QUERY_FORMAT_FLAG_BINARY = 0x00000002;

        // CryptMsgGetParam 상수
        private const int CMSG_ENCODED_MESSAGE = 29;

        // CryptQueryObject: PE 파일에서 서명(CMSG) 객체 조회
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptQueryObject(
            int dwObjectType,                                                       // 1 = File (CERT_QUERY_OBJECT_FILE)
            [MarshalAs(UnmanagedType.LPWStr)] string pvObject,                      // 파일 경로(string)
            int dwExpectedContentTypeFlags,                                         // 0x0400 = signed embed (CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED)
            int dwExpectedFormatTypeFlags,                                          // 2 = binary (CERT_QUERY_FORMAT_FLAG_BINARY)
            int dwFlags,                                                            // reserved = 0
            ref int pdwMsgAndCertEncodingType,                                      // 반환: 인코딩 방식(사용 안함)
            ref int pdwContentType,                                                 // 반환: 컨텐츠 타입(사용 안함)
            ref int pdwFormatType,                                                  // 반환: 포맷 타입(사용 안함)
            ref IntPtr phCertStore,                                                 // 반환: 인증서 저장소 핸들
            ref IntPtr phMsg,                                                       // 반환: CMSG 핸들
            ref IntPtr ppvContext                                                   // 반환: 사용 안함
        );

        // CryptMsgGetParam: CMSG에서 인코딩된 메시지(CMSG_ENCODED_MESSAGE, 29) 등 조회
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgGetParam(
            IntPtr hCryptMsg,                                                       // CMSG 핸들
            int dwParamType,                                                        // 29 = CMSG_ENCODED_MESSAGE (PKCS#7 메시지)
            int dwIndex,                                                            // 인덱스
            byte[] pvData,                                                          // 서명 데이터 버퍼
            ref int pcbData                                                         // (in/out) 버퍼 크기
        );

        // CryptMsgClose
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgClose(IntPtr hCryptMsg);

        // CertCloseStore
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, int dwFlags);

        #endregion

        /// <summary>
        /// 파일에서 Authenticode 서명들을 추출하여 구조를 분석
        /// </summary>
        /// <param name="filePath">EXE/SYS 등 PE 파일 경로</param>
        /// <returns>주서명, 타임스탬프서명 등도 포함된 서명 정보</returns>
        public static AuthenticodeSignatureInfo[] GetAuthenticodeSignatures(string filePath)
        {
            // Stays null unless every step succeeds, so callers get null for an unsigned or
            // unreadable file.
            AuthenticodeSignatureInfo[] result = null;
            IntPtr hCertStore = IntPtr.Zero;
            IntPtr hMsg = IntPtr.Zero;
            IntPtr ppvContext = IntPtr.Zero; // 사용하지 않음, 반드시 선언 필요!
            try
            {
                int encType = 0;
                int contentType = 0;
                int formatType = 0;

                // 여기서 ppvContext를 ref로 넘김!
                if (!CryptQueryObject(
                    CERT_QUERY_OBJECT_FILE,
                    filePath,
                    CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED,
                    CERT_QUERY_FORMAT_FLAG_BINARY,
                    0,
                    ref encType,
                    ref contentType,
                    ref formatType,
                    ref hCertStore,
                    ref hMsg,
                    ref ppvContext)
                )
                {
                    // These throws only serve to reach the catch below; the method reports the
                    // failure there and returns null instead of throwing.
                    throw new InvalidOperationException("CryptQueryObject failed");
                }

                int cbData = 0;
                // The first call passes no buffer, so crypt32 only stores the needed size in
                // cbData.
                if (!CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, null, ref cbData))
                {
                    throw new InvalidOperationException("CryptMsgGetParam failed");
                }

                byte[] data = new byte[cbData];
                // The second call fills the buffer sized by the first call and updates cbData to
                // the number of bytes written.
                if (!CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, data, ref cbData))
                {
                    throw new InvalidOperationException("CryptMsgGetParam failed");
                }

                SignedCms signedCms = new SignedCms();
                // Decode parses the DER-encoded message; the certificates it carries are what
                // SignerInfo.Certificate is later resolved against.
                signedCms.Decode(data);

                result = ExtractSignaturesInfo(signedCms);
            }
            catch (Exception ex)
            {
                // Errors from decoding and extraction also end here, so a malformed nested
                // signature throws away the whole result, not just the nested part.
                Console.WriteLine($"GetAuthenticodeSignatures Exception: {ex}");
            }
            finally
            {
                // Checked against zero because CryptQueryObject can fail before setting either
                // handle; reaching this code on every path is what closes both handles.
                if (hMsg != IntPtr.Zero)
                {
                    CryptMsgClose(hMsg);
                }
                if (hCertStore != IntPtr.Zero)
                {
                    CertCloseStore(hCertStore, 0);
                }
            }
            return result;
        }

        /// <summary>
        /// SignedCms에서 주서명 및 타임스탬프 서명 구조 추출
        /// </summary>
        private static AuthenticodeSignatureInfo[] ExtractSignaturesInfo(SignedCms signedCms)
        {
            // One slot per top-level signer, filled in enumeration order through i.
            AuthenticodeSignatureInfo[] mainSignatures = new AuthenticodeSignatureInfo[signedCms.SignerInfos.Count];

            int i = 0;
            foreach (SignerInfo signerInfo in signedCms.SignerInfos)
            {
                AuthenticodeSignatureInfo mainSig = new AuthenticodeSignatureInfo
                {
                    SignerCertificate = signerInfo.Certificate,
                    DigestAlgorithm = signerInfo.DigestAlgorithm.FriendlyName,
                    TimeStamps = GetTimestamps(signerInfo)
                };

                // 중첩 서명 (비서명 속성 1.3.6.1.4.1.311.2.4.1)
                CryptographicAttributeObject unsigned = null;
                // OID 정보 참조: http://oidref.com/1.3.6.1.4.1.311.2.4.1
                foreach (var attr in signerInfo.UnsignedAttributes)
                {
                    // Only the first nested-signature attribute is examined.
                    if (attr.Oid.Value == "1.3.6.1.4.1.311.2.4.1")
                    {
                        unsigned = attr;
                        break;
                    }
                }

                if (unsigned != null)
                {
                    foreach (var data in unsigned.Values)
                    {
                        // The matching value's RawData is a complete PKCS#7 signed message, which
                        // is why it is decoded as a second SignedCms.
                        if (data.Oid.Value == "1.3.6.1.4.1.311.2.4.1")
                        {
                            SignedCms nested = new SignedCms();
                            nested.Decode(data.RawData);

                            // 중첩 서명은 SignerInfo가 여러개일 수 있으나, 일반적으로 1개
                            SignerInfo nestedSigner = nested.SignerInfos[0];
                            // Only the first signer of the first matching value is recorded, and
                            // its own unsigned attributes are not searched, so any further nested
                            // signatures are not reported.
                            mainSig.NestedSignature = new AuthenticodeSignatureInfo
                            {
                                SignerCertificate = nestedSigner.Certificate,
                                DigestAlgorithm = nestedSigner.DigestAlgorithm.FriendlyName,
                                TimeStamps = GetTimestamps(nestedSigner)
                            };
                            break;
                        }
                    }
                }

                mainSignatures[i++] = mainSig;
            }
            return mainSignatures;
        }

        /// <summary>
        /// 서명에 포함된 타임스탬프 서명들(SigningTime 등) 반환
        /// </summary>
        private static TimestampInfo[] GetTimestamps(SignerInfo signerInfo)
        {
            var timestamps = new List<TimestampInfo>();
            // Only countersigner entries are read. Each adds at most one TimestampInfo, and a
            // countersigner without a signing-time attribute adds none.
            foreach (SignerInfo countersigner in signerInfo.CounterSignerInfos)
            {
                // signing time 속성 OID는 "1.2.840.113549.1.9.5"
                foreach (var attr in countersigner.SignedAttributes)
                {
                    if (attr.Oid.Value == "1.2.840.113549.1.9.5")
                    {
                        // Only the first value of the attribute is decoded, and the decoded time
                        // goes through ToLocalTime, so callers get machine-local time.
                        var signingTime = new Pkcs9SigningTime(attr.Values[0].RawData);
                        timestamps.Add(new TimestampInfo
                        {
                            Certificate = countersigner.Certificate,
                            SigningTime = signingTime.SigningTime.ToLocalTime()
                        });
                        break;
                    }
                }
            }
            return timestamps.ToArray();
        }
    }
}
