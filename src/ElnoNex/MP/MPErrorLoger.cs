/*
 * Collects errors as ErrorLog records, each pairing a SourceReferencePosition with a RetCode and
 * an optional reference object. Errors can arrive one at a time or as whole lists from another
 * logger. A list can also have its positions rewritten first through ErrorLog.NormalizePosition,
 * using a Ladder and a fallback position. Every add path creates the backing list if it is null,
 * ClearErrors empties it in place, and GetErrorsInString renders one ToString line per error.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ElnoNex
{
    /// <summary>
    /// Log Errors in error list.
    /// The Error position is stored inside 'SourceReferencePosition'-instance.
    /// </summary>
    public class MPErrorLoger : IHaveMPErrorLoger
    {
        public bool HasErrors => errorList_.Count > 0;

        /// <summary>
        /// Returns a read-only wrapper over the live list, so later additions show through it; it
        /// is null only if errorList_ itself has been set to null.
        /// </summary>
        public IReadOnlyList<ErrorLog> ErrorList_ => errorList_?.AsReadOnly();

        /// <summary>
        /// Properties are set only in the constructor, so NormalizePosition returns a new instance
        /// instead of changing Position.
        /// </summary>
        public class ErrorLog
        {
            public SourceReferencePosition Position { get; private set; }
            public RetCode ErrorCode { get; private set; }
            public object ReferenceObject { get; private set; }

            public ErrorLog(SourceReferencePosition errorPositon, RetCode errorCode, object refObject)
            {
                Position = errorPositon;
                ErrorCode = errorCode;
                ReferenceObject = refObject;
            }

            /// <summary>
            /// Invalid positions become posDefault. Block-rung ladder positions are converted with
            /// ToAllRungPos, falling back to posDefault when the result is invalid. Any other
            /// position returns this same instance unchanged.
            /// </summary>
            public ErrorLog NormalizePosition(SourceReferencePosition posDefault, Ladder ldr)
            {
                if (Position.IsNotValid)
                    return new ErrorLog(posDefault, ErrorCode, ReferenceObject);

                if (Position.IsBlockRungLadderPosition)
                {
                    var p = Position.ToAllRungPos(ldr);
                    return new ErrorLog(p.IsValid ? p : posDefault, ErrorCode, ReferenceObject);
                }

                return this;
            }

            public override string ToString()
            {
                return string.Format("ERR: {0}: RetCode {1}", 
                    Position.ToStringUI(), 
                    Enum.GetName(typeof(RetCode), ErrorCode));
            }

            /// <summary>
            /// Equality and hashing use only Position and ErrorCode, so two logs that differ only
            /// in ReferenceObject count as equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null) return false;
                return obj is ErrorLog el ? Equals(el) : false;
            }

            public bool Equals(ErrorLog errLog)
            {
                return Position == errLog.Position && ErrorCode == errLog.ErrorCode;
            }

            public override int GetHashCode()
            {
                return Position.GetHashCode() ^ (int)ErrorCode;
            }
        }

        /// <summary>
        /// Returns null for a null list and an empty string for an empty one, so callers can tell
        /// the two apart. Otherwise it gives each error's ToString on its own line, with about 120
        /// characters reserved per entry.
        /// </summary>
        public string GetErrorsInString()
        {
            if (errorList_ == null)
                return null;

            if (errorList_.Count < 1)
                return string.Empty;

            var sb = new StringBuilder(errorList_.Count * 120);
            foreach (var el in errorList_)
                sb.AppendLine(el.ToString());

            return sb.ToString();
        }

        /// <summary>
        /// A null third argument resolves to the three-argument overload, so ReferenceObject is
        /// null.
        /// </summary>
        public void AddError(SourceReferencePosition errorPosition, RetCode errorCode)
        {
            AddError(errorPosition, errorCode, null);
        }

        /// <summary>
        /// refObject and the extra objects are packed into one object[]. Overload resolution
        /// prefers the non-params three-argument overload, so that array becomes the single
        /// ReferenceObject. Example: refObject a with extras b and c stores {a, b, c}.
        /// </summary>
        public void AddError(SourceReferencePosition errorPosition, RetCode errorCode, object refObject, params object[] moreRefObjects)
        {
            var refObjects = new List<object>(moreRefObjects.Length + 1) { refObject };
            refObjects.AddRange(moreRefObjects);
            AddError(errorPosition, errorCode, refObjects.ToArray());
        }

        public void AddError(SourceReferencePosition errorPosition, RetCode errorCode, object refObject)
        {
            if (errorList_ == null)
                errorList_ = new List<ErrorLog>();

            errorList_.Add(new ErrorLog(errorPosition, errorCode, refObject));
        }

        public void AddError(ErrorLog errLog)
        {
            if (errLog == null)
                return;

            if (errorList_ == null)
                errorList_ = new List<ErrorLog>();

            errorList_.Add(errLog);
        }

        /// <summary>
        /// Appends entries as they are, null entries included; null or empty input leaves the list
        /// untouched and does not create it.
        /// </summary>
        public void AddErrorList(IReadOnlyList<ErrorLog> errLogList)
        {
            if (errLogList == null || errLogList.Count < 1)
                return;

            if (errorList_ == null)
                errorList_ = new List<ErrorLog>();

            errorList_.AddRange(errLogList);
        }

        /// <summary>
        /// Unlike AddErrorList, this skips null entries and stores normalized logs, leaving the
        /// entries of the source list unchanged.
        /// </summary>
        public void AddErrorListNormalizePositions(IReadOnlyList<ErrorLog> errLogList, SourceReferencePosition posDefault, Ladder ldr)
        {
            if (errLogList == null || errLogList.Count < 1)
                return;

            if (errorList_ == null)
                errorList_ = new List<ErrorLog>();

            foreach (var el in errLogList)
            {
                if (el != null)
                    errorList_.Add(el.NormalizePosition(posDefault, ldr));
            }
        }

        public void ClearErrors()
        {
            errorList_?.Clear();
        }

        protected List<ErrorLog> errorList_ = new List<ErrorLog>();
    }
}
