/*
 * Extracts one key's value from a form-encoded string such as "a=1&b=x+y" and URL-decodes it into
 * text. The two-argument overload decodes with EUC-JP. The three-argument one finds key=value with
 * a regular expression, turns %XX escapes into bytes and '+' into spaces, then decodes the bytes
 * with the given encoding.
 */
using System;
using System.Text;

namespace PeldeNo
{
    public class SyoboiNet
    {
        #region POSTの値取得

        /// <summary>
        /// POSTの本文から値を取得する (デフォルトのエンコーディング(EUC-JP)を取得)
        /// </summary>
        /// <param name="body">本文</param>
        /// <param name="key">キー</param>
        /// <returns>対応した値</returns>
        public static string GetPostParam( string body , string key )
        {
            return GetPostParam( body , key , Encoding.GetEncoding( "EUC-JP" ) );
        }

        /// <summary>
        /// POSTの本文から値を取得する
        /// </summary>
        /// <param name="body">本文</param>
        /// <param name="key">キー</param>
        /// <returns>対応した値</returns>
        public static string GetPostParam( string body , string key , System.Text.Encoding enc )
        {
            // メッセージ本文から対応する文字列を取得 (TID= の中の ID= などは名前の一部なので除く)
            System.Text.RegularExpressions.Match match = new System.Text.RegularExpressions.Regex( "\\b" + key + "=([^&]*)" ).Match( body );
            // A key present with an empty value still matches and decodes to ""; an absent key
            // also returns "".
            if ( match.Length != 0 )
            {
                // 取得したメッセージをデコード
                string param = match.Groups[1].Value;
                // エンコーディングは関係なく、(バイト配列上)1バイトづつのコピー＆変換
                byte[] bRet = System.Text.Encoding.Default.GetBytes( param );
                // retInd never passes srcInd, because an escape reads three bytes and writes one,
                // so decoding in place in bRet never overwrites bytes still to be read. Example:
                // "a%41+b" becomes bytes 'a', 0x41, ' ', 'b', which is "aA b" in an
                // ASCII-compatible encoding.
                int srcInd = 0;
                int retInd = 0;
                for ( srcInd = 0 ; srcInd < param.Length ; srcInd ++ )
                {
                    if ( bRet[ srcInd ] == '%' )
                    {
                        // '%ＸＸ'を機種依存文字(１バイトコード等も含む)に変換し	
                        bRet[ retInd ] = System.Convert.ToByte( param.Substring( srcInd + 1 , 2 ) , 16 );
                        srcInd += 2;
                    }
                    else if ( bRet[ srcInd ] == '+' )
                    {
                        // '+'を半角スペースに変換する
                        bRet[ retInd ] = (byte) ' ';
                    }
                    else
                    {
                        // '%'と'+'以外はそのままコピー
                        bRet[ retInd ] = bRet[ srcInd ];
                    }
                    retInd++;
                }

                // もう一度取得したバイト配列をエンコードする
                return enc.GetString( bRet , 0 , retInd );
            }

            return "";
        }
        #endregion
    }
}
