/*
 * Splits one line of text into whitespace-separated tokens, returning one token per FindNextToken
 * call. A double-quoted run, with backslash escapes, stays inside a single token. Scanning stops
 * at a "//" comment or a NUL character. The instance keeps the scan position and the comment start
 * between calls, so GetComment has a result only after scanning reached a "//". Tokenizer runs one
 * instance to the end, converts each token with a caller-supplied function, and records each
 * token's index range and the comment's range.
 */
using System;
using System.Collections.Generic;

namespace UTILS
{

    public class TokenMaster
    {
        public TokenMaster(string buffer = null)
        {
            SetBuffer(buffer);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static bool IS_ESC_CHAR(char ch) => ch == '\\';

        public void SetBuffer(string buffer)
        {
            buffer_ = buffer;
            // idxStart_ is -1 when there is nothing to scan and -2 after a NUL or a comment;
            // either way, FindNextToken returns null.
            idxStart_ = string.IsNullOrEmpty(buffer_) ? -1 : 0;
            idxCommentStart = -1;
        }
        public string GetBuffer() => buffer_;

        /// <summary>
        /// Trace for `a "b c" // x`: the first call returns "a". The second skips the space and
        /// returns "\"b c\"", starting at index 2 with length 5. The third reaches the slashes at
        /// 8, records the comment start as 10 and returns null. GetComment then yields " x".
        /// </summary>
        public string FindNextToken()
        {
            if (0 > idxStart_ || string.IsNullOrEmpty(buffer_) || idxStart_ >= buffer_.Length)
            {
                return null;
            }
            bool inDQuote = false;
            bool isEscFound = false;
            int i = idxStart_;
            idxTokenStart_ = -1;
            int count = 0;
            for (; i < buffer_.Length; i++)
            {
                char ch = buffer_[i];
                // NUL is tested before the quote state, so it ends scanning even inside quotes.
                // Any token begun before it is still returned.
                if (ch == '\0')
                {
                    idxStart_ = -2;
                    if (0 <= idxTokenStart_ && 1 <= count)
                    {
                        return buffer_.Substring(idxTokenStart_, count);
                    }
                    else
                    {
                        return null;
                    }
                }
                else if (inDQuote)
                {
                    // A backslash escapes the next character, so \" does not close the quote.
                    // Because isEscFound resets after an escaped character, in \\" the quote does
                    // close.
                    if (!isEscFound && Utils.IsDoubleQuotationMark(ch))
                    {
                        inDQuote = false;
                    }
                    isEscFound = !isEscFound && IS_ESC_CHAR(ch);
                    count++;
                    // Quote characters and everything between them count toward the token, which
                    // is returned with its quotes. An unclosed quote takes the rest of the buffer,
                    // including whitespace and "//".
                    continue;
                }
                else if (char.IsWhiteSpace(ch))
                {
                    // Whitespace before a token is skipped. Whitespace after a token ends it, and
                    // the next call resumes just past that whitespace.
                    if (0 < count)
                    {
                        idxStart_ = i + 1;
                        if (0 <= idxTokenStart_)
                        {
                            return buffer_.Substring(idxTokenStart_, count);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                else if (Utils.IsSlash(ch) && (i + 1 < buffer_.Length && Utils.IsSlash(buffer_[i + 1])))
                {
                    // "//" outside quotes ends all scanning, and the comment text starts right
                    // after the two slashes. A single "/" is an ordinary token character.
                    idxCommentStart = i + 2;
                    idxStart_ = -2;
                    if (0 <= idxTokenStart_ && 1 <= count)
                    {
                        return buffer_.Substring(idxTokenStart_, count);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    if (count == 0)
                    {
                        idxTokenStart_ = i;
                    }

                    // A quote may open in the middle of a token, so a"b c" is one token.
                    if (Utils.IsDoubleQuotationMark(ch))
                    {
                        inDQuote = true;
                    }
                    count++;
                }
            }
            // The loop ran to the end of the buffer, so idxStart_ becomes Length + 1 and the next
            // call returns null.
            idxStart_ = i + 1;
            if (0 <= idxTokenStart_)
            {
                return buffer_.Substring(idxTokenStart_, count);
            }
            else
            {
                return null;
            }
        }

        public string GetComment()
        {
            // Returns null when no comment was found and an empty string when "//" ends the
            // buffer.
            if (0 > idxCommentStart || string.IsNullOrEmpty(buffer_) || idxCommentStart > buffer_.Length)
            {
                return null;
            }
            if (idxCommentStart == buffer_.Length)
            {
                return "";
            }
            else
            {
                return buffer_.Substring(idxCommentStart);
            }
        }

        private string buffer_                      = null;
        private int    idxStart_                    = -1;
        private int    idxCommentStart              = -1;
        private int    idxTokenStart_               = -1;

        public struct TokenInfo<T>
        {
            public T     token     { get; private set; }
            public Range idxRange  { get; private set; }
            public TokenInfo(T newToken, Range indexRange)
            {
                token    = newToken;
                idxRange = indexRange;
            }
        };
        
        public class TokensInfo<T>
        {
            public List<TokenInfo<T>> tokens { get; private set; }
            /// <summary>
            /// Kept as (-1, -3) when no comment range is set below.
            /// </summary>
            public Range idxRangeComment = new Range(-1, -3);

            public static TokensInfo<T> New() => new TokensInfo<T>
            {
                tokens = new List<TokenInfo<T>>(),
            };
        }

        public static class Tokenizer<TOKEN_TYPE>
        {
            /// <summary>
            /// Returns null, not an empty result, for a null or empty string. It reads the
            /// instance's private idxTokenStart_, which nested types may do; after a call that
            /// returned a token, that field holds the token's start index.
            /// </summary>
            public static TokensInfo<TOKEN_TYPE> GetTokensAndIdxInfo(string str, Func<string, TOKEN_TYPE> createTokenFromString)
            {
                if (string.IsNullOrEmpty(str))
                {
                    return null;
                }
                TokenMaster  tm1   = new TokenMaster(str);
                var          toks  = TokensInfo <TOKEN_TYPE>.New();
                while (true)
                {
                    string s1 = tm1.FindNextToken();
                    if (s1 == null)
                    {
                        break;
                    }

                    if (s1.Length >= 1)
                    {
                        Range idxRange = new Range(tm1.idxTokenStart_, 0);
                        idxRange.SetLength(s1.Length, setToIfMinus: true);
                        var   token = createTokenFromString.Invoke(s1);
                        toks.tokens.Add(new TokenInfo<TOKEN_TYPE>(token, idxRange));
                    }
                }
                if (Utils.IsInInterval(tm1.idxCommentStart, 0, str.Length))
                {
                    toks.idxRangeComment.from = tm1.idxCommentStart;
                    // The comment range runs from the first character after "//" to the last index
                    // of the string.
                    toks.idxRangeComment.to   = str.Length - 1;
                }

                return toks;
            }
        }
    };
}
