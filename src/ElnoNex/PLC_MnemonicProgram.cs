/*
 * Builds a PLC mnemonic program, a read-only list of MPLine entries, from text lines, from a
 * Ladder, or from instruction-memory words, and can also merge chunks of text compiled in
 * parallel. Each constructor clamps the settings' index range to its input and turns each source
 * item into an MPLine, which holds an optional instruction and a comment rendered both as UTF-16
 * text and as an encoded byte line. Problems go into a per-object error logger, after which
 * CompileLikeFirmware optionally adds structure and resource checks. The static Compile* methods
 * are the entry points, and the resulting MPLines_ feeds counting, comparison and byte or string
 * export.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ElnoNex
{
    using UTILS;

    public class PLC_MnemonicProgram : IHaveMPErrorLoger
    {
        /// <summary>
        /// Upper bound on bytes per output line; buildMnemonicProgramLine cuts longer lines to this
        /// length, and half of it (249) is the comment column beyond which instruction lines drop
        /// their comment.
        /// </summary>
        public const int MaxLengthOfMnemonicProgramLineInBytes = 498;


        // Counts for divide & conquer approach
        //
        public const int RowsPerThread = 511;                       // _amount_of_threads = (numberOfRows / RowsPerThread) + 1

        // For performance only: to avoid overhead when the MP-text is small.
        public const int ParallelCompilationFromCount = 766;        // For sequential compilation: from text, RowsPerThread * 1.5

        

		/// <summary>
		/// Text path: each row in the clamped range becomes one MPLine, and its TextPosition uses
		/// the absolute row index, so chunks compiled separately still report positions in the
		/// caller's numbering.
		/// </summary>
		protected PLC_MnemonicProgram(IReadOnlyList<string> mpText, MPSettings mpSettings = null)
		{
			this.errorLogger_ = new MPErrorLoger();
			// A null mpSettings falls back to DefaultMPSettings here, and each other constructor
			// and factory does the same.
			MPSettings mps= mpSettings == null ? DefaultMPSettings : mpSettings;

			// The start is raised to at least 0; the end is IdxTo only when it lies in 0..Count-1,
			// otherwise the last row. With 100 rows and the default IdxTo of -1, the range is
			// 0..99.
			UTILS.Range mpRange = new UTILS.Range(
						from:	Utils.LimitMin( mps.IdxFrom, 0 ) ,
						to:		Utils.IsInInterval( mps.IdxTo, 0, mpText.Count - 1) ? mps.IdxTo : mpText.Count - 1 ) ;

			if ( mpText == null || mpText.Count < 1 || mpRange.IsNotValid )
			{
				this.errorLogger_.AddError( UTILS.TextPosition.Invalid, RetCode.INV_PARAM);
				return;
			}

			List<MPLine> mpl = new List<MPLine>( mpText.Count + 3);


			for ( int idx = mpRange.from;  idx <= mpRange.to;  idx++ )
			{
				UTILS.TextPosition pos = new UTILS.TextPosition( idx, 0);

				MPLine ln = new MPLine( mpText[idx], pos, mps);
				if ( ln== null)
				{
					this.errorLogger_.AddError( pos, RetCode.MP_INV_TEXT_LINE);
				}
				else
				{
					// Lines without tokens (blank or comment-only) are not errors. Lines that had
					// tokens but no valid instruction are logged and still kept, so the output
					// keeps every source row.
					if ( !ln.NoTokens && !ln.IsInstructionValid )
						this.errorLogger_.AddError( pos, RetCode.MP_INV_TEXT_LINE, ln.InsValidationResult);
					mpl.Add( ln);
				}

				// Reading stops right after the END line, which is itself kept, so rows after END
				// never become part of the program.
				if (ln?.Instruction?.Type_ == PLC_Instruction.InsType.END)
					break;
			}

			// Firmware-style checks run only when requested; they return at once if the logger
			// already holds errors.
			if ( mps.DoCompileAsFirmware)
				CompileLikeFirmware( mpl);
			this.MPLines_ = mpl?.Count > 0 ? mpl.AsReadOnly() : null;
		}





        /// <summary>
        /// Ladder path: the block-rung range is trimmed at END, checked for loose wires, split into
        /// networks, and each network's most reduced graph is turned into mnemonic lines in network
        /// order.
        /// </summary>
        protected PLC_MnemonicProgram( Ladder ldr, MPSettings mpSettings = null)
		{
			this.errorLogger_ = new MPErrorLoger();
			MPSettings mps= mpSettings == null ? DefaultMPSettings : mpSettings;

			IReadOnlyList<BlockRung> blockRungs = ldr?.BlockRungs_;
			if ( blockRungs == null || ldr.IsDead || ldr.BlockRungsCount_ < 1)
			{
				errorLogger_.AddError( LadderPosition.Invalid, RetCode.INV_PARAM);
				return;
			} ;

			int brIdxFrom = 0;
			int brIdxTo = blockRungs.Count -1;
			OperandUsageMonitorReadOnly operandMonitor= ldr.OperanUsageMonitor_;
			// When the lowest END block rung lies in 0..count-2, the range ends there, so the
			// block rungs after END are never compiled. An END on the last rung already matches
			// the default end.
			if ( operandMonitor != null && operandMonitor.LowestBlockRungIdxOfEND.IsInInterval( 0, brIdxTo - 1) )
				brIdxTo = ldr.OperanUsageMonitor_.LowestBlockRungIdxOfEND;

			var ldrRng =	new UTILS.Range(
								from:	mps.IdxFrom.LimitMin( brIdxFrom),
								to:		mps.IdxTo.IsInInterval( brIdxFrom, brIdxTo) ? mps.IdxTo : brIdxTo) ;
			if ( ldrRng.IsNotValid )
			{
				this.errorLogger_.AddError( UTILS.TextPosition.Invalid, RetCode.INV_PARAM) ;
				return ;
			} ;

			// Any loose wire aborts compilation; findLooseWires has already logged one error per
			// wire position.
			if ( findLooseWires( ldr, ldrRng) )
				return;
            
			// The list may start with two comment header lines (project name and date), as built
			// by GetNewMPLineList.
			List<MPLine> mpl = PLC_MnemonicProgram.GetNewMPLineList( mps) ;

			LadderNetworkManager networkMngr = new LadderNetworkManager() ;
			Stopwatch stp= Stopwatch.StartNew();
			networkMngr.FindNetworks( ldr, ldrRng) ;
			stp.Stop();
				
			// Network detection errors are copied over unchanged and end compilation with MPLines_
			// left null.
			if ( networkMngr.HasErrors)
            {
                this.errorLogger_.AddErrorList( networkMngr.ErrorList_) ;
                return;
            }

			foreach ( LadderNetwork network in networkMngr.Networks)
			{
				SourceReferencePosition ldrPos = network != null ? network.Position.ToAllRungPos( ldr) : SourceReferencePosition.Invalid;
				// A missing or failed network stops the loop (break), so no later networks are
				// compiled.
				if ( network == null || network.HasErrors)
				{
					errorLogger_.AddError( ldrPos, RetCode.FAIL, network) ;
					break;
				} ;
					
				NGraph reducedGraph = network.MostReducedGraph;
				// The reduced graph must have at least two virtual nodes plus a source and a
				// terminal before it can produce lines; otherwise this network fails and the loop
				// stops.
				if ( reducedGraph == null || reducedGraph.HasErrors || reducedGraph.VirtualNodes == null || reducedGraph.VirtualNodes.Count < 2 || 
						reducedGraph.Source == null || reducedGraph.Terminal == null)
				{
					this.errorLogger_.AddError( ldrPos, RetCode.FAIL, reducedGraph);
					break;
				} ;

				// The optional "net#<id>" comment-only line marks where each network's
				// instructions begin in the output.
				if ( Properties.Settings.Default.IsSaveNetworkPositionAndIdAsLineComment)
					mpl.Add( MPLine.New( null, network.Position, string.Format("net#{0}", network.NetID), mpSettings));

				List<MPLine> t = reducedGraph.GetMPLines(mps);
				// When a graph yields no lines or reports errors, its errors are logged with
				// positions normalized to ladder rungs, and compilation moves on to the next
				// network instead of stopping.
				if ( t == null || t.Count < 1 || reducedGraph.HasErrors)
				{
					this.errorLogger_.AddErrorListNormalizePositions( reducedGraph.ErrorList_, ldrPos, ldr) ;
					continue;
				} ;
				mpl.AddRange( t) ;
				continue;
			}

			if ( mps.DoCompileAsFirmware)
				CompileLikeFirmware( mpl);
			this.MPLines_ = mpl?.Count > 0 ? mpl.AsReadOnly() : null;
		}





		/// <summary>
		/// Instruction-memory path: each word is decoded together with the following word, which
		/// acts as an extension word. Positions count the emitted lines from 0, not memory
		/// addresses.
		/// </summary>
		protected PLC_MnemonicProgram( uint[] insMemory, MPSettings mpSettings = null)
		{
			this.errorLogger_ = new MPErrorLoger();
			MPSettings mps= mpSettings == null ? DefaultMPSettings : mpSettings;

			UTILS.Range insRange = new UTILS.Range(
										from: mps.IdxFrom.LimitMin(0),
										to:  mps.IdxTo.IsInInterval( 0, insMemory.Length - 1) ? mps.IdxTo : insMemory.Length - 1);
			if ( insMemory == null || insMemory.Length < 1 || insRange.IsNotValid)
			{
				this.errorLogger_.AddError( UTILS.TextPosition.Invalid, RetCode.INV_PARAM);
				return;
			}

			List<MPLine> mpl = new List<MPLine>( insMemory.Length + 3);

			int row = 0;
			for ( int idx = insRange.from;  idx <= insRange.to;  idx++ )
			{
				UTILS.TextPosition pos = new UTILS.TextPosition( row++, 0);

				uint code= insMemory[idx];
				uint codeEx= (uint) 0;
				// The last word has no successor, so its extension is 0.
				if ( idx != insMemory.Length - 1)
					codeEx= insMemory[idx + 1] ;

				MPLine ln = new MPLine( code, codeEx, pos, null, mps);
				if ( ln== null)
				{
					this.errorLogger_.AddError( pos, RetCode.FAIL);
					// Undoing the row increment keeps the line numbers contiguous when no line was
					// produced.
					row--;
				}
				else
				{
					if ( !ln.IsInstructionValid)
						this.errorLogger_.AddError( pos, RetCode.IC_INV, ln.InsValidationResult);
					mpl.Add( ln);
				}

				if (ln?.Instruction?.Type_ == PLC_Instruction.InsType.END)
					break;

				// A zero word ends decoding just as END does; the zero word's line has already
				// been added.
				if ( code == 0u)
					break;
				// Bit 7 marks a two-word instruction whose second word was consumed as codeEx, so
				// it is skipped. For words [A with bit 7 set, B, C], index 0 decodes A+B, and the
				// next iteration decodes C.
				if ( (code & ( uint) 0b_1000_0000u) != 0)
					idx ++;
			}

			if ( mps.DoCompileAsFirmware)
				CompileLikeFirmware( mpl);
			this.MPLines_ = mpl?.Count > 0 ? mpl.AsReadOnly() : null;
		}





        // This is to collect mnemonic programs created from different ladder blockrung ranges. Supposed to be from Parallel.For
        protected PLC_MnemonicProgram( ConcurrentDictionary<int, PLC_MnemonicProgram> cd, MPSettings mpSettings = null)
        {
            this.errorLogger_ = new MPErrorLoger();
            MPSettings mps= mpSettings == null ? DefaultMPSettings : mpSettings;

            // Merges the chunk programs from CompileFromUTF16TextLines; an empty dictionary gives
            // INV_PARAM and no lines.
            if ( cd == null || cd.Count < 1)
            {
                errorLogger_.AddError( LadderPosition.Invalid, RetCode.INV_PARAM);
                return;
            }

            // determine how much room do we need
            int cnt= 0;
            // The first pass only sums the line counts to size the merged list.
            foreach ( PLC_MnemonicProgram mp1 in cd.Values)
            {
                if ( mp1 != null && mp1.MPLines_?.Count > 0)
                    cnt += mp1.MPLines_.Count;
            } ;
            List<MPLine> mpl = new List<MPLine>( cnt + 3);

            // Chunks are appended by key 0, 1, 2 … so the merged order follows the source order
            // whatever order the threads finished in. Each chunk's errors are carried over with
            // it.
            for ( int idx =  0;  idx < cd.Count;  idx++ )
            {
                PLC_MnemonicProgram pmp;
                if ( ! cd.TryGetValue( idx, out pmp))
                    continue;

                if ( pmp?.MPLines_ == null || pmp.MPLines_.Count < 1)
                    continue;

                mpl.AddRange( pmp.MPLines_) ;
                errorLogger_.AddErrorList( pmp.ErrorList_) ;

                // A chunk whose last line is END ends the merge, so any chunks after the END are
                // dropped.
                if (mpl.Last()?.Instruction?.Type_ == PLC_Instruction.InsType.END)
                    break;
            }

            if ( mps.DoCompileAsFirmware)
                CompileLikeFirmware( mpl);
            this.MPLines_ = mpl?.Count > 0 ? mpl.AsReadOnly() : null;
        }






        /// <summary>
        /// Compiles text, in parallel chunks for large ranges. Null or empty input returns null
        /// rather than an object carrying errors.
        /// </summary>
        public static PLC_MnemonicProgram CompileFromUTF16TextLines( IReadOnlyList<string> mpText, MPSettings mpSettings = null)
        {
            if ( mpText == null || mpText.Count < 1)
                return null ;
            MPSettings mps= mpSettings == null ? DefaultMPSettings : mpSettings;

            UTILS.Range mpRange =	new UTILS.Range(
										from:	mps.IdxFrom.LimitMin( 0),
										to:		mps.IdxTo.IsInInterval( 0, mpText.Count - 1) ? mps.IdxTo : mpText.Count - 1 ) ;
			// Invalid ranges and ranges shorter than 766 rows go through the sequential
			// constructor, which also logs the invalid-range error.
			if ( mpRange.IsNotValid || mpRange.Length < ParallelCompilationFromCount)
				return new PLC_MnemonicProgram( mpText, mpSettings);


            // For example, rows 0..1199 give 1200 / 511 + 1 = 3 chunks: 0..510, 511..1021 and
            // 1022..1199. The last chunk always ends at mpRange.to.
            int nThreads = mpRange.Length / RowsPerThread + 1 ;
            ConcurrentDictionary<int, PLC_MnemonicProgram> cd= new ConcurrentDictionary<int, PLC_MnemonicProgram>( nThreads, nThreads + 1) ;
                
            Parallel.For( 0,  nThreads,  (int thrdIdx) => 
            {
                int rowTo = thrdIdx == nThreads - 1 ? mpRange.to : mpRange.from + ( thrdIdx + 1 ) * RowsPerThread - 1 ;
                // Chunks are compiled with the firmware check switched off, because stack, coil
                // and memory checks only make sense on the whole program. The merge constructor
                // runs them once with the caller's setting.
                var pmp = new PLC_MnemonicProgram( mpText, mps.NewRange( mpRange.from + thrdIdx * RowsPerThread, rowTo, false));
                cd[thrdIdx] = pmp;
                return;
            }) ;

            return new PLC_MnemonicProgram( cd, mpSettings);
        }





        /// <summary>
        /// Rejects a null, dead or empty ladder with null before any network analysis.
        /// </summary>
        public static PLC_MnemonicProgram CompileFromLadder( Ladder ldr, MPSettings mpSettings = null)
		{
			if ( ldr == null || ldr.IsDead || ldr.BlockRungsCount_ < 1)
				return null;
        
			return new PLC_MnemonicProgram( ldr, mpSettings);
		}





		/// <summary>
		/// Returns null for null or empty memory; otherwise decoding runs until END, a zero word or
		/// the range end.
		/// </summary>
		public static PLC_MnemonicProgram CompileFromInsMemory( uint[] insMemory, MPSettings mpSettings = null)
		{
			if ( insMemory == null || insMemory.Length < 1)
				return null;

			return new PLC_MnemonicProgram( insMemory, mpSettings);
		}





		/// <summary>
		/// Scans forward from idx to the next line that carries an instruction and returns it with
		/// its validation result, leaving idx just past it so repeated calls walk the instructions
		/// in order. Comment-only lines and null lines are skipped; running off the end gives
		/// END_OF_FILE with idx equal to Count. Because MPLine only exposes valid instructions,
		/// only valid ones are returned.
		/// </summary>
		public static RetCodeGetInstrruction GetInstrruction( IReadOnlyList<MPLine> mplList,  ref int idx, out PLC_Instruction ins, out PLC_Instruction.PLCInsRetCode validationResult)
        {
            ins = null;
            validationResult = PLC_Instruction.PLCInsRetCode.INV_PARAM;
            if ( mplList == null)
                return RetCodeGetInstrruction.INV_MPL ;

            if ( idx.IsNotInInterval( 0, mplList.Count))
				return RetCodeGetInstrruction.INV_INDEX ;
				
			for ( ; idx < mplList.Count; idx++)
            {
                ins = mplList[idx]?.Instruction;
                // A null line reports FAIL but is still skipped, since it has no instruction.
                validationResult = mplList[idx]?.InsValidationResult ?? PLC_Instruction.PLCInsRetCode.FAIL;
                if ( ins != null)
                    break;
            }
            if ( idx == mplList.Count)
                return RetCodeGetInstrruction.END_OF_FILE ;
			idx ++;

			return RetCodeGetInstrruction.OK ;
		}





		/// <summary>
		/// Two programs are equal here when their sequences of valid instructions are equal in
		/// order, ignoring comments, positions and invalid lines. Two programs with no valid
		/// instructions, or two null programs, compare equal.
		/// </summary>
		public static bool CompareFunctionWise( PLC_MnemonicProgram mp1, PLC_MnemonicProgram mp2)
        {
            uint insCountMp1= mp1 == null ? 0 : mp1.GetNumberOfValidInstructions() ;
            uint insCountMp2= mp2 == null ? 0 : mp2.GetNumberOfValidInstructions() ;
            // The counts are compared first, so the stepping loop only runs on lists of equal
            // instruction count.
            if ( insCountMp1 == 0u)
                return insCountMp2 == 0u;
            if ( insCountMp1 != insCountMp2)
                return false;

            int idx1= 0, idx2= 0;
            PLC_Instruction ins1, ins2;
            do
            {
                RetCodeGetInstrruction rc1 = GetInstrruction( mp1.MPLines_, ref idx1, out ins1, out var vr1);
                RetCodeGetInstrruction rc2 = GetInstrruction( mp2.MPLines_, ref idx2, out ins2, out var vr2);
                // When mp1 runs out, the result is true only if mp2 ran out at the same step. Any
                // pair for which PLC_Instruction.Equals is false ends the loop with false.
                if ( ins1 == null)
                    return rc1 == rc2 && rc1 == RetCodeGetInstrruction.END_OF_FILE && ins2 == null;
            }  while ( ins1.Equals( ins2)) ;


            return false;
        }





        public bool HasErrors {  get {  return errorLogger_.HasErrors;}}
        public IReadOnlyList<MPErrorLoger.ErrorLog> ErrorList_ {  get {  return errorLogger_.ErrorList_;}}

        public string GetErrorsInString() { return errorLogger_.GetErrorsInString();}




        // A line in mpText input
        public IReadOnlyList<MPLine> MPLines_ { get; protected set;}

        /// <summary>
        /// An object whose constructor failed early has MPLines_ null and IsProgramValid false.
        /// </summary>
        public bool IsProgramValid { get { return ! this.errorLogger_.HasErrors;}}




        /// <summary>
        /// Writes each line's encoded bytes followed by a newline. An invalid program is refused
        /// unless doForceInvalid is set, and a program with no lines is always refused.
        /// </summary>
        public RetCode SaveMPtoBinStream( System.IO.Stream st, bool doForceInvalid)
		{
			if ( st == null || !st.CanWrite)
				return RetCode.INV_PARAM;
			
			// Since && binds tighter than ||, this reads (invalid and not forced) or no lines.
			if ( ! this.IsProgramValid && doForceInvalid == false || this.MPLines_ == null || this.MPLines_.Count < 1)
				return RetCode.MP_NO_PROGRAM;

			byte[] ba = Utils.GetNewLineBytes();
			if ( ba == null)
				return RetCode.FAIL;

			int validLines=0;
			// Null lines are skipped without a newline. Empty lines still get a newline, so the
			// output keeps one row per line.
			foreach ( MPLine ln in this.MPLines_)
			{
				if ( ln == null)
					continue;
                    
                // Only byte lines longer than one byte are written; a one-byte line becomes an
                // empty row.
                if ( ! ln.IsEmpty && ln.MnemonicProgramLine?.Count > 1)
                {
                    if ( Utils.WriteList( st, ln.MnemonicProgramLine, 0, -1) < 0)
                        return RetCode.MP_WRITE_ERROR;
                }
					
				st.Write( ba, 0, ba.Length) ;
				validLines += 1;
			}
			if ( validLines == 0)
				return RetCode.MP_NO_PROGRAM;

			return RetCode.OK;
		}





        public RetCode SaveMPtoBinStreamForceInvalid( System.IO.Stream st) { return SaveMPtoBinStream( st, true);}
        /// <summary>
        /// Forces export even for an invalid program and reads the bytes back with StreamReader's
        /// default decoding. When nothing could be written, the result is an empty string.
        /// </summary>
        public String SaveMPtoString()
        {
        	using ( MemoryStream ms = new MemoryStream())
				{
				SaveMPtoBinStream( ms, true) ;
				ms.Position = 0L;
				using ( StreamReader sr = new StreamReader( ms))
						return sr.ReadToEnd() ;
				}
        }





		/// <summary>
		/// Counts only lines whose Instruction is set, which MPLine allows only for valid
		/// instructions, so comments and rejected lines are not counted.
		/// </summary>
		public UInt32 GetNumberOfValidInstructions()
		{
			if ( this.MPLines_ == null)
				return 0u;

			uint instructionCnt= (uint) 0u;
			foreach ( MPLine ln in MPLines_)
			{
				if ( ln?.Instruction != null)
					instructionCnt++;
			}

			return instructionCnt;
		}





		// START ============ protected  members ===========  START
		//


		#region    Protected MPSettings members
		protected static List<MPLine> GetNewMPLineList( MPSettings mpSettings)
		{
			// The initial capacity of 6000 matches the 6000-word program limit that
			// CompileLikeFirmware enforces.
			List<MPLine> ls = new List<MPLine>( 1_000 * 6) ;

			// With a project name, two comment-only header lines come first: the name and the
			// current date in "yyyy-MM-dd HH:mm" format.
			if ( !string.IsNullOrEmpty( mpSettings?.ProjectName))
			{
				ls.Add( MPLine.New( null, SourceReferencePosition.Invalid, mpSettings.ProjectName, mpSettings)) ;
				ls.Add( MPLine.New( null, SourceReferencePosition.Invalid, GetDateString(), mpSettings)) ;
			}

			return ls;
		}





		protected static string GetDateString()
		{
			return DateTime.Now.ToString( "yyyy-MM-dd HH:mm") ;
		}
		#endregion





        /// <summary>
        /// Returns true, after logging one LDR_LOOSE_WIRE error per position, when the block rungs
        /// in r up to END have any loose wires. The ladder constructor then stops.
        /// </summary>
        protected bool findLooseWires( Ladder ldr, UTILS.Range r)
        {
            List<LadderPosition> looseWires = ldr.GetLooseWiresOnBlockRungs( r.from, r.to, contineAfterEndInstruction: false);
            if ( looseWires == null || looseWires.Count < 1)
                return false;
            
            foreach ( LadderPosition pos in looseWires)
                errorLogger_.AddError( pos, RetCode.LDR_LOOSE_WIRE) ;

            return true ;
        }







        /// <summary>
        /// Converts a decimal-coded address into a flat index of 16 slots per hundred. For example,
        /// 203 gives 2*16+3 = 35, 100 gives 16, and 116 is rejected because its last two digits
        /// exceed 15.
        /// </summary>
        protected bool AMG16_TO_IDX( int amg16, out int idx)
        {
            idx = 0;
            if ( amg16 % 100 > 15)
                return false;

            idx = (amg16 / 100) * 16 + amg16 % 100 ;
            return true;
        }






		// This method adds error lines in case the firmaware would report about the program having an error
		//
		protected void CompileLikeFirmware( List<MPLine> mpList)
        {
            // This method adds at most one error: every check logs its error and returns, so only
            // the first violation is reported.
            if ( this.HasErrors)
                return;
            
            if ( mpList == null || mpList.Count < 1)
            {
                errorLogger_.AddError( LadderPosition.Invalid, RetCode.MP_NO_PROGRAM);
                return;
            }


            byte[] outCoilAdrUsed   = new byte[ 48] ;       // The same position MUST not be used twice ( or more times) for coils. Entry i in the array == 1, if y_i is used by OUT or OUB
            byte[] outCoilJogUsed   = new byte[ 48] ;       // Positions are counted in terms of firmware counting (if y0 used, y1-y15 are used, also y20, y21 and so on.)
            byte[] difAdressUsed    = new byte[800] ;       // The same position MUST not be used twice ( or more times) for DIFU an DIFD
            byte[] cntUsage         = new byte[112] ;       // The same position MUST not be used twice ( or more times) for CNT.
            byte[] tmrUsage         = new byte[112] ;       // The same position MUST not be used twice ( or more times) for TMR.
            int lineIdx= 0;
            int instructionCount= 0;
            PLC_Instruction ins = null;
            // mpsCount is the MPS nesting depth, and stackIdx counts logic values pushed by
            // LD-type instructions (capped at 32) and combined by ANL or ORL.
            int mpsCount= 0;
            bool firstLDA= false;
            bool firstLD= false;
            int stackIdx= 0;
            bool jogY0= false;
            bool jogY1= false;
            MPLine mpl= null;
            while (true)
			{
				// Running out of lines before an END instruction is itself an error.
				if ( lineIdx >= mpList.Count)
				{
					errorLogger_.AddError( SourceReferencePosition.Invalid, RetCode.MP_NO_END);
					return;
				}
				mpl = mpList[lineIdx++];

				if ( mpl == null || mpl.MnemonicProgramLine == null || mpl.MnemonicProgramLine.Count < 1)
					continue;

				// Byte lines longer than 510 are rejected as too long for an assembler line.
				if ( mpl.MnemonicProgramLine.Count > 510)
				{
					errorLogger_.AddError( mpl.Position, RetCode.MP_ASM_LINE_TOO_LONG, mpl);
					return;
				}
				ins = mpl.Instruction;
				if ( ins == null)
					continue;

				// MPS deepens and MPP closes the nesting. MRD needs an open MPS; depth may not go
				// negative or reach 64.
				if ( ins.Type_ == PLC_Instruction.InsType.MPS)
					mpsCount ++;
				else if ( ins.Type_ == PLC_Instruction.InsType.MPP)
					mpsCount --;
				else if ( ins.Type_ == PLC_Instruction.InsType.MRD && mpsCount < 1)
				{
					errorLogger_.AddError( mpl.Position, RetCode.MP_MPS_MPP_MISMATCH, mpl);
					return;
				}

				if ( mpsCount < 0)
				{
					errorLogger_.AddError( mpl.Position, RetCode.MP_MPS_MPP_MISMATCH, mpl);
					return;
				}
				if ( mpsCount >= 64)
				{
					errorLogger_.AddError( mpl.Position, RetCode.MP_TOO_MANY_MPS, mpl);
					return;
				}


				// The LDA flag latches once any LDA is seen; ADD, CMP, DIV, MUL, STA or SUB before
				// the first LDA is an error.
				firstLDA |= ins.Type_ == PLC_Instruction.InsType.LDA;
				bool ifNeedLDA = ins.Type_ == PLC_Instruction.InsType.ADD || ins.Type_ == PLC_Instruction.InsType.CMP || ins.Type_ == PLC_Instruction.InsType.DIV || ins.Type_ == PLC_Instruction.InsType.MUL || ins.Type_ == PLC_Instruction.InsType.STA || ins.Type_ == PLC_Instruction.InsType.SUB;
				if ( ! firstLDA && ifNeedLDA)
				{
					errorLogger_.AddError( mpl.Position, RetCode.MP_NO_LDA, mpl);
					return;
				}


				// The first instruction must be LD, LDB, LDP or LDF, unless the program is only
				// END.
				bool isLD = ins.Type_ == PLC_Instruction.InsType.LD || ins.Type_ == PLC_Instruction.InsType.LDB || ins.Type_ == PLC_Instruction.InsType.LDP || ins.Type_ == PLC_Instruction.InsType.LDF;
				firstLD |= isLD;
				if ( ! firstLD && ins.Type_ != PLC_Instruction.InsType.END)
				{
					errorLogger_.AddError( mpl.Position, RetCode.MP_NO_LD, mpl);
					return;
				}

				if ( isLD && stackIdx < 32)
					stackIdx += 1;
				if ( ins.Type_ == PLC_Instruction.InsType.ANL || ins.Type_ == PLC_Instruction.InsType.ORL)
				{
					// ANL and ORL combine the top two values, so at least two must be pushed. For
					// LD, LD, ANL the count goes 1, 2, then back to 1; a further ANL sees 1 and
					// fails.
					if ( stackIdx-- < 2)
					{
						errorLogger_.AddError( mpl.Position, RetCode.MP_LD_ANL_ORL_MISMATCH, mpl);
						return;
					}
				}

				// KEEP needs two values and JOG three already pushed.
				if ( ( ins.Type_ == PLC_Instruction.InsType.KEEP && stackIdx < 2) || ( ins.Type_ == PLC_Instruction.InsType.JOG && stackIdx < 3) )
				{
					errorLogger_.AddError( mpl.Position, RetCode.MP_NO_LD, mpl);
					return;
				}

				// PLS takes its coil from the second operand; all other instructions take it from
				// the first.
				PLC_Operand oper = ins.Type_ == PLC_Instruction.InsType.PLS ? ins.Oper2_ : ins.Oper1_;
				if ( oper?.Type_ == PLC_Operand.OpType.Y && ( ins.Type_ == PLC_Instruction.InsType.OUT || ins.Type_ == PLC_Instruction.InsType.OUB || 
						ins.Type_ == PLC_Instruction.InsType.JOG || ins.Type_ == PLC_Instruction.InsType.PLS || ins.Type_ == PLC_Instruction.InsType.SET ||
						ins.Type_ == PLC_Instruction.InsType.RES || ins.Type_ == PLC_Instruction.InsType.KEEP) )
				{
					if ( ! AMG16_TO_IDX( oper.Value_, out int index))
					{
						errorLogger_.AddError( mpl.Position, RetCode.MP_INV_OPERAND, mpl);
						return;
					}
						
					if ( ins.Type_ == PLC_Instruction.InsType.JOG || ins.Type_ == PLC_Instruction.InsType.PLS)
					{
						// JOG and PLS may only target the operand values 100 or 102. Each claims
						// two adjacent slots: 100 gives 16 and 17, 102 gives 18 and 19.
						bool isKeepY0 = oper.Value_ == 100;
						bool isKeepY1 = oper.Value_ == 102;
						if ( ! ( isKeepY0 || isKeepY1))
						{
							errorLogger_.AddError( mpl.Position, RetCode.MP_INV_OPERAND, mpl);
							return;
						}
						if ( ins.Type_ == PLC_Instruction.InsType.JOG)
						{
							// A JOG may target each of the two operands once; PLS is not limited
							// this way.
							if ( ( isKeepY0 && jogY0 == true) || ( isKeepY1 && jogY1 == true))
							{
								errorLogger_.AddError( mpl.Position, RetCode.MP_TWO_OUT_USE_ONE_COIL, mpl);
								return;
							}
							if ( isKeepY0)
							{
								jogY0 = true;
							}
							else
							{
								jogY1 = true;
							}
						}


						// JOG and PLS may share slots only with the group that also marks
						// outCoilJogUsed (JOG, PLS, SET, RES, KEEP); a slot taken by OUT or OUB
						// makes this fail.
						if ( outCoilAdrUsed[index] != 0 && outCoilJogUsed[index] == 0 ||
						        outCoilAdrUsed[ index + 1] != 0 && outCoilJogUsed[ index + 1] == 0)
						{
							errorLogger_.AddError( mpl.Position, RetCode.MP_TWO_OUT_USE_ONE_COIL, mpl);
							return;
						}
						outCoilAdrUsed[index]= 1;
						outCoilAdrUsed[index + 1] = 1;
						outCoilJogUsed[index]= 1;
						outCoilJogUsed[index + 1] = 1;
					}

					else if ( ins.Type_ == PLC_Instruction.InsType.OUT || ins.Type_ == PLC_Instruction.InsType.OUB)
					{
						// OUT and OUB need an unused slot, so two OUTs, or an OUT after a SET on
						// the same coil, are rejected.
						if ( outCoilAdrUsed[index] != 0)
						{
							errorLogger_.AddError( mpl.Position, RetCode.MP_TWO_OUT_USE_ONE_COIL, mpl);
							return;
						}
						outCoilAdrUsed[index]= 1;
					}

					else
					{
						// SET, RES and KEEP may share a coil with each other and with JOG or PLS,
						// but not with OUT or OUB.
						if ( outCoilAdrUsed[index] != 0 && outCoilJogUsed[index] == 0)
						{
							errorLogger_.AddError( mpl.Position, RetCode.MP_TWO_OUT_USE_ONE_COIL, mpl);
							return;
						}
						outCoilAdrUsed[index]= 1;
						outCoilJogUsed[index] = 1;
					}
				}

				// Each address may be used by only one DIFU or DIFD in total, via the same
				// decimal-to-index mapping.
				if ( ins.Type_ == PLC_Instruction.InsType.DIFU || ins.Type_ == PLC_Instruction.InsType.DIFD)
				{
					if ( ! AMG16_TO_IDX( oper.Value_, out int index))
					{
						errorLogger_.AddError( mpl.Position, RetCode.MP_INV_OPERAND, mpl);
						return;
					}
					
					if ( difAdressUsed[index] != 0)
					{
						errorLogger_.AddError( mpl.Position, RetCode.MP_TWO_DIFS_USE_ONE_ADR, mpl);
						return;
					}
					difAdressUsed[index]= 1;
				}

					
				// The four timer kinds share one usage table, so TMR and TMH on the same number
				// conflict.
				if ( ins.Type_ == PLC_Instruction.InsType.TMR || ins.Type_ == PLC_Instruction.InsType.TMH || ins.Type_ == PLC_Instruction.InsType.TMS || ins.Type_ == PLC_Instruction.InsType.TMI )
				{
					if ( tmrUsage[oper.Value_] != 0)
					{
						errorLogger_.AddError( mpl.Position, RetCode.MP_TWO_TIMERS_USE_ONE_ADR, mpl);
						return;
					}
					tmrUsage[oper.Value_]= 1;
				}

				if ( ins.Type_ == PLC_Instruction.InsType.CNT)
				{
					if ( cntUsage[oper.Value_] != 0)
					{
						errorLogger_.AddError( mpl.Position, RetCode.MP_TWO_COUNTERS_USE_ONE_ADR, mpl);
						return;
					}
					cntUsage[oper.Value_]= 1;
				}

				bool is2Size = ins.Is2Size_ ;
				// Program memory holds 6000 words and two-word instructions take two. At 5999
				// words, a one-word instruction still fits (reaching 6000) while a two-word one
				// does not.
				if ( instructionCount + ( is2Size ? 1 : 0) >= 6000)
				{
					errorLogger_.AddError( mpl.Position, RetCode.MP_PROGRAM_OVER_MEMORY, mpl);
					return;
				}
				instructionCount += 1;
				if ( is2Size)
					instructionCount += 1;

				// The END instruction has passed every check, so scanning stops; lines after it
				// are not examined.
				if ( ins.Type_ == PLC_Instruction.InsType.END)
					break;
			}
        }






		//  END  =========== protected  members ===========  END




		#region    Utility classes and types
		public static readonly MPSettings DefaultMPSettings = new MPSettings( null, 15, 0, -1, true, null, 200, Encoding.UTF8) ;

		/// <summary>
		/// Immutable compile options. An IdxTo of -1 fails every constructor's interval test, so
		/// the range then runs to the last index. ConvertBRtoAR maps block-rung rows to all-rung
		/// rows in line positions.
		/// </summary>
		public class MPSettings
        {
            public int                  CharIdxCommentStart { get; private set ;}   // Set to 0 to just put one blank between the insstruction and the comment
            public Func<int, int>       ConvertBRtoAR       { get; private set;}
            public int                  MaxUTF16CharsPerLine{ get; private set;}
            public Encoding             ByteEncoding        { get; private set;}
            public string               ProjectName         { get; private set;}         // Shall be written into the first row of the output file
            public int                  IdxFrom             { get; private set;}
            public int                  IdxTo               { get; private set;}
            public bool                 DoCompileAsFirmware { get; private set;}
            
            public MPSettings( string projectName, int charIdxCommentStart= 0, int idxFrom= 0, int idxTo= -1, bool doCompileAsFirmware= true, Func<int, int> convertBRtoAR= null, int maxUTF16CharsPerLine= 200, Encoding byteEncoding= null)
            {
                this.ProjectName    = projectName;
                this.CharIdxCommentStart= charIdxCommentStart;
                this.DoCompileAsFirmware= doCompileAsFirmware;
                this.IdxFrom        = idxFrom;
                this.IdxTo          = idxTo;
                this.ConvertBRtoAR  = convertBRtoAR;
                // The line-length limit goes through Limit(30, 500), and a null encoding becomes
                // UTF-8.
                this.MaxUTF16CharsPerLine= maxUTF16CharsPerLine.Limit( 30, 500) ;
                this.ByteEncoding   = byteEncoding == null ? Encoding.UTF8 : byteEncoding ;
            }


            /// <summary>
            /// Copies every option except the range and the firmware flag; the parallel text
            /// compilation uses it for each chunk.
            /// </summary>
            public MPSettings NewRange( int idxFrom, int idxTo, bool doCompileAsFirmware)
            {
                return new MPSettings(  this.ProjectName, this.CharIdxCommentStart, idxFrom, idxTo, doCompileAsFirmware, ConvertBRtoAR, MaxUTF16CharsPerLine, ByteEncoding);
            }
        }





        /// <summary>
        /// One program line: an instruction that is valid or absent, a comment, a source position,
        /// and two renderings built from those at construction (UTF-16 text and an encoded byte
        /// line).
        /// </summary>
        public class MPLine
        {
			private string textUTF16_;
			private List<byte> mnemonicProgramLine_;
			private PLC_Instruction ins_;
			private PLC_Instruction.PLCInsRetCode insValidationResult_;
			private bool isInstructionValid_;
			private string lineComment_;
			private SourceReferencePosition srp_;



			/// <summary>
			/// Builds a line from an instruction object. An invalid instruction is dropped, so
			/// Instruction stays null, and New turns that case into null.
			/// </summary>
			protected MPLine( PLC_Instruction ins, SourceReferencePosition position, string lineComment, MPSettings mpSettings= null)
			{
                MPSettings mps= mpSettings == null ? PLC_MnemonicProgram.DefaultMPSettings : mpSettings;

                // Block-rung positions are converted to all-rung rows when a converter is set; the
                // text and memory-word constructors do the same.
                if ( position.Type == SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG && position.Row >= 0 && mps.ConvertBRtoAR != null)
                    this.srp_ = new SourceReferencePosition( mps.ConvertBRtoAR( position.Row), position.Col, SourceReferencePosition.SourceReferencePositionType.LADDER_ALL_RUNG) ;
                else
                    this.srp_ = position ;

                this.insValidationResult_ = ins == null ? PLC_Instruction.PLCInsRetCode.OK_FALSE : ins.ValidationResult_ ;
                this.isInstructionValid_ = ins != null && ins.Type_ != 0 && ins.IsValid_;
                this.ins_ = this.isInstructionValid_ ? ins : null ;
                // With the block-position setting on and a valid position, the comment gets a
                // 1-based prefix: row 4 and column 0 give "[5, 1] " before the text. Even a null
                // comment then becomes non-null.
                this.lineComment_ = !Properties.Settings.Default.IsSaveBlockPositionInMPComment || srp_.IsNotValid ? lineComment : string.Format( "[{0}, {1}] {2}", Position.Row + 1, Position.Col + 1, lineComment);
                this.buildTextUTF16( mps.CharIdxCommentStart, mps.MaxUTF16CharsPerLine);
                this.buildMnemonicProgramLine( mps.CharIdxCommentStart, mps.ByteEncoding);
			}






            /// <summary>
            /// Builds a line by parsing one text line. A line with no instruction keeps its
            /// comment, and a line that fails still shows its tokens.
            /// </summary>
            public MPLine( string textOneLine, SourceReferencePosition position, MPSettings mpSettings= null)
			{
                MPSettings mps= mpSettings == null ? PLC_MnemonicProgram.DefaultMPSettings : mpSettings;

                if ( position.Type == SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG && position.Row >= 0 && mps.ConvertBRtoAR != null)
                    this.srp_ = new SourceReferencePosition( mps.ConvertBRtoAR( position.Row), position.Col, SourceReferencePosition.SourceReferencePositionType.LADDER_ALL_RUNG) ;
                else
                    this.srp_ = position ;
                this.IsFromText = true ;

                
                PLC_Instruction ins = this.CreateInstruction( textOneLine, mps.MaxUTF16CharsPerLine, out this.lineComment_, out string allTokensInOneLine);
                if ( ins == null)
                {
                    // Comment-only lines have $PROJECT_NAME$ (only when a project name is set) and
                    // $DATE$ replaced.
                    if ( !string.IsNullOrEmpty( this.lineComment_))
                    {
                        if ( mps.ProjectName != null)
                            this.lineComment_ = this.lineComment_.Replace( "$PROJECT_NAME$", mps.ProjectName);
                        this.lineComment_ = this.lineComment_.Replace( "$DATE$", PLC_MnemonicProgram.GetDateString()) ;
                    }

                    // The flags are tested in order, so the first problem found decides the code;
                    // a line without tokens gets OK_FALSE.
                    this.insValidationResult_ = NoTokens ?                  PLC_Instruction.PLCInsRetCode.OK_FALSE : 
                                                InvalidInstructionToken ?   PLC_Instruction.PLCInsRetCode.TKR_NOT_AN_INSTRUCTION_TOKEN :
                                                InvalidOperandToken ?       PLC_Instruction.PLCInsRetCode.TKR_NOT_AN_OPERAND_TOKEN :
                                                TooManyOperandTokens ?      PLC_Instruction.PLCInsRetCode.TKR_TOO_MANY_OPERAND_TOKEN : 
                                                                            PLC_Instruction.PLCInsRetCode.FAIL;
                }
                else
                {
                    this.insValidationResult_ = ins.ValidationResult_ ;
                }

                // A line that failed keeps its tokens in front of the comment. Tokens "FOO X1"
                // with the comment "note" become "FOO X1 //note", and the line then renders as a
                // comment.
                if ( insValidationResult_ != PLC_Instruction.PLCInsRetCode.OK && !string.IsNullOrEmpty( allTokensInOneLine))
                    this.lineComment_ = string.IsNullOrEmpty( lineComment_) ? allTokensInOneLine : allTokensInOneLine + " //" + lineComment_ ;

                this.isInstructionValid_ = ins != null && ins.Type_ != 0 && ins.IsValid_;
                this.ins_ = this.isInstructionValid_ ? ins : null ;
                this.buildTextUTF16( mps.CharIdxCommentStart, mps.MaxUTF16CharsPerLine);
                this.buildMnemonicProgramLine( mps.CharIdxCommentStart, mps.ByteEncoding);
			}





			// position_ - is BlockRung position, if ConvertBRtoAR == null; If ConvertBRtoAR != null, it contains AllRung Row position
			public MPLine( uint insCode, uint insCodeEx, SourceReferencePosition position, string lineComment, MPSettings mpSettings= null)
			{
                MPSettings mps= mpSettings == null ? PLC_MnemonicProgram.DefaultMPSettings : mpSettings;

				if ( position.Type == SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG && position.Row >= 0 && mps.ConvertBRtoAR != null)
					this.srp_ = new SourceReferencePosition( mps.ConvertBRtoAR( position.Row), position.Col, SourceReferencePosition.SourceReferencePositionType.LADDER_ALL_RUNG) ;
				else
					this.srp_ = position ;
                    
				PLC_Instruction ins = PLC.InsCodeTo<PLC_Instruction>(insCode, insCodeEx);
                this.insValidationResult_ = ins == null ? PLC_Instruction.PLCInsRetCode.OK_FALSE :  ins.ValidationResult_ ;
                this.isInstructionValid_ = ins != null && ins.Type_ != 0 && ins.IsValid_ ;
                if ( isInstructionValid_)
                {
                    this.lineComment_ = lineComment;
                }
                else
                {
                    bool is2Size = ( insCode & ( ( uint) 0b1000_0000)) != 0u;
				    this.lineComment_ = string.Format( "|0x{0:X8}{1}| {2}", insCode, is2Size ? string.Format( "|0x{0:X8}", insCodeEx) : "", lineComment);
                }
				// The decoded instruction is set for rendering even when invalid, so the text and
				// byte lines show it, and is cleared afterwards when invalid.
				this.ins_ = ins ;
				this.buildTextUTF16( mps.CharIdxCommentStart, mps.MaxUTF16CharsPerLine);
				this.buildMnemonicProgramLine( mps.CharIdxCommentStart, mps.ByteEncoding);
                this.ins_ = this.isInstructionValid_ ? ins : null ;
			}






			/// <summary>
			/// Returns null when a non-null instruction was rejected; a null instruction gives a
			/// comment-only line.
			/// </summary>
			public static MPLine New( PLC_Instruction ins, SourceReferencePosition position, string lineComment, MPSettings mpSettings= null)
			{
				MPLine ln= new MPLine( ins, position, lineComment, mpSettings);
				if ( ln.ins_ == null && ins != null)
					return null;

				return ln;
			}
        



            /// <summary>
            /// Cuts the input to its first line within the length limit and tokenizes it. It
            /// returns an instruction only when the first token is an instruction type in LD..ORPB
            /// and at most three operand tokens follow.
            /// </summary>
            protected PLC_Instruction CreateInstruction( string textOneLine, int maxUTF16CharsPerLine, out string comment, out string tokensCreatedInsAndOpers)
            {
                comment = null;
                tokensCreatedInsAndOpers = null;
                
                textOneLine = textOneLine == null ? null : Utils.GetLine1( textOneLine, maxUTF16CharsPerLine) ;

                Func<string, PLC_MPLineToken> ctorTokenFromString = (string str) => new PLC_MPLineToken( str, false) ;
                UTILS.TokenMaster.TokensInfo<PLC_MPLineToken>  ti =  UTILS.TokenMaster.Tokenizer<PLC_MPLineToken>.GetTokensAndIdxInfo( textOneLine, ctorTokenFromString);

                // NoTokens is set before the null check, so a line the tokenizer could not handle
                // counts as having no tokens.
                this.NoTokens = true;
                if ( ti == null)
                    return null;

                // The comment is everything from the comment range's start to the end of the line.
                // An empty range ending at the line's end gives "", so a bare "//" is kept as an
                // empty comment.
                if ( ti.idxRangeComment.IsValid && ti.idxRangeComment.from.IsInInterval( 0, textOneLine.Length - 1))
                    comment = textOneLine.Substring( ti.idxRangeComment.from) ;
                else if ( ti.idxRangeComment.Length == 0 && ti.idxRangeComment.from.IsInInterval( 0, textOneLine.Length))
                    comment = "" ;

                
                if ( ti.tokens == null || ti.tokens.Count < 1)
                    return null;
                this.NoTokens = false;

                StringBuilder sb= new StringBuilder();
                // The tokens are joined with single spaces, skipping UNDEFINED or empty ones; this
                // text becomes the comment when validation fails.
                foreach ( var tt in ti.tokens)
                {
                    if ( tt.token.Type_ == PLC_MPLineToken.Type.UNDEFINED || string.IsNullOrEmpty( tt.token.TokenText_))
                        continue;
                    if ( sb.Length > 0)
                    {
                        sb.Append(' ') ;
                    }
                    sb.Append( tt.token.TokenText_) ;
                }
                if ( sb.Length > 0)
                {
                    tokensCreatedInsAndOpers = sb.ToString() ;
                }


                if ( ti.tokens[0].token.Type_ != PLC_MPLineToken.Type.INS_TYPE || ti.tokens[0].token.InsType_.IsNotInInterval( PLC_Instruction.InsType.LD, PLC_Instruction.InsType.ORPB))
                {
                    this.InvalidInstructionToken = true;
                    return null;
                }


                PLC_Operand[] ops= new PLC_Operand[ 3] ;
				int oIdx= 0;
                // UNDEFINED tokens after the instruction are skipped; any other non-operand token
                // is an error.
                foreach ( var tt in ti.tokens.Skip( 1))
                {
                    switch ( tt.token.Type_)
                    {
                        case PLC_MPLineToken.Type.UNDEFINED :
                            break;
                        case PLC_MPLineToken.Type.OPERAND   :
                            if ( oIdx >= ops.Length)
                            {
                                this.TooManyOperandTokens = true;
                                return null;
                            }
                            ops[oIdx++] = tt.token.Operand_;
                            break;
                        default:
                            this.InvalidOperandToken = true;
                            return null;
                    }
                }
                return new PLC_Instruction( ti.tokens[0].token.InsType_, ops);
            }








			#region    Public members
			public string TextUTF16 { get {return this.textUTF16_;}}
			public IReadOnlyList<byte> MnemonicProgramLine { get {return this.mnemonicProgramLine_?.AsReadOnly();}}
			public PLC_Instruction Instruction { get {return this.ins_;}}
			public PLC_Instruction.PLCInsRetCode InsValidationResult { get {return this.insValidationResult_;}}
			public bool IsInstructionValid { get {return this.isInstructionValid_;} }
			public string LineComment { get {return this.lineComment_;}}
			public SourceReferencePosition Position { get {return this.srp_;}}
			/// <summary>
			/// True when a line has neither an instruction nor a comment; such lines write only a
			/// newline when saved.
			/// </summary>
			public bool IsEmpty { get{ return this.ins_ == null && this.lineComment_ == null;}}

            public bool IsFromText { get; private set;}
            public bool NoTokens { get; private set;}
            public bool InvalidInstructionToken { get; private set;}
            public bool InvalidOperandToken { get; private set;}
            public bool TooManyOperandTokens { get; private set;}
            public bool IsOnlyComment { get { return this.ins_ == null && this.lineComment_ != null;}}
            public override string ToString() { return this.textUTF16_;}
			#endregion



			#region    Protected members
			/// <summary>
			/// Renders the display line: the instruction, then "//comment" at column
			/// charIdxCommentStart, cut to maxUTF16CharsPerLine. Both parts empty gives null text.
			/// </summary>
			protected void buildTextUTF16( int charIdxCommentStart, int maxUTF16CharsPerLine)
			{
				this.textUTF16_ = null;
				if ( this.ins_ == null && this.lineComment_ == null)
					return;
					
				// With a limit of 200, a comment column of 197 or more drops comments from
				// instruction lines, while comment-only lines still keep theirs.
				bool doLimitAndSkipComment = charIdxCommentStart >= maxUTF16CharsPerLine - 3;
				bool writeTheComment = this.lineComment_ != null && ( ! doLimitAndSkipComment || this.ins_ == null) ;
				
				StringBuilder tmp = new  StringBuilder( 512) ;

				if ( this.ins_ != null)
					tmp.Append( this.ins_.ToStringEvenInvalid( false));
				if ( writeTheComment)
				{
					if ( charIdxCommentStart < 1)
					{
						if ( tmp.Length > 0)
							tmp.Append( " ") ;
					}
					else if ( this.ins_ != null)
					{

						// "LD X0" (5 chars) with column 15 gets 10 spaces, so "//" starts at index
						// 15. An instruction already past the column gets one space.
						if ( tmp.Length < charIdxCommentStart)
							tmp.Append( ' ', charIdxCommentStart - tmp.Length) ;
						else
							tmp.Append( " ") ;
					}

					tmp.Append( "//") ;
					tmp.Append( this.lineComment_) ;
				}

				if ( tmp.Length > maxUTF16CharsPerLine)
                    tmp.Length = maxUTF16CharsPerLine;

				this.textUTF16_ = tmp.ToString();
			}






            /// <summary>
            /// Builds the saved byte line in the same layout as the text line. The instruction is
            /// written through AddIstruction, the comment is encoded with the chosen encoding, and
            /// the result is cut to 498 bytes.
            /// </summary>
            protected void buildMnemonicProgramLine( int charIdxCommentStart, Encoding mpByteEncoding)
            {
                this.mnemonicProgramLine_ = null;
                if ( this.ins_ == null && this.lineComment_ == null)
                    return;
                
                if ( mpByteEncoding == null)
                    mpByteEncoding = Encoding.UTF8;

                List<byte> tmpLine = new List<byte>();

                string strComment = this.AddIstruction( tmpLine);

                // The threshold is 498 / 2 = 249, so a comment column of 249 or more drops
                // comments from instruction lines.
                bool doLimitAndSkipComment = charIdxCommentStart >= ( PLC_MnemonicProgram.MaxLengthOfMnemonicProgramLineInBytes / 2);
                bool writeTheComment = strComment == null ? false : ( ! doLimitAndSkipComment || this.ins_ == null) ;

                if ( writeTheComment)
                {
                    if ( charIdxCommentStart < 1)
                    {
                        if ( tmpLine.Count > 0)
                            tmpLine.Add( ( byte) ' ');
                    }
                    else if ( this.ins_ != null)
                    {
                        if ( tmpLine.Count < charIdxCommentStart)
                            while ( tmpLine.Count < charIdxCommentStart)
                                tmpLine.Add( ( byte) ' ');
                        else
                            tmpLine.Add( ( byte) ' ');
                    }
                    
                    tmpLine.Add( ( byte)'/');
                    tmpLine.Add( ( byte)'/');

                    byte[] baComment = mpByteEncoding.GetBytes( strComment);
                    if ( baComment != null && baComment.Length > 0 )
                        tmpLine.AddRange( baComment);
                }



                if ( tmpLine.Count > PLC_MnemonicProgram.MaxLengthOfMnemonicProgramLineInBytes)
                    tmpLine.RemoveRange( PLC_MnemonicProgram.MaxLengthOfMnemonicProgramLineInBytes, tmpLine.Count -  PLC_MnemonicProgram.MaxLengthOfMnemonicProgramLineInBytes);

				// An empty result is stored as null, which SaveMPtoBinStream writes as an empty
				// row.
				this.mnemonicProgramLine_ = tmpLine.Count < 1 ? null : tmpLine ;
            }







            private string AddIstruction( List<byte> lb)
            {
                if ( lb == null)
                    throw new ArgumentNullException( "lb", "'lb' can not be null!");

                string strComment= this.lineComment_;
                if ( this.ins_ != null)
                {
                    string mpInsTxt= this.ins_.ToStringEvenInvalid(  true);
                    IReadOnlyList<PLC_Operand> oper= this.ins_.GetOperands();
                    foreach ( char  ch in mpInsTxt)
                        lb.Add(( byte) ch);

                    string strNonAscii= "";
                    if ( oper != null)
                    {
                        for ( int i= 0; i < oper.Count; i++)
                        {
                            if ( oper[i] != null && oper[i].IsFromChars_)
                            {
                                string t= oper[i].ToStringEvenInvalid( false) ;
                                foreach ( char  ch in t)
                                {
                                    if (  ch.IsNotInInterval( ' ' , '\u007F'))
                                    {
                                        strNonAscii += string.Format( "{0}: {1} //" , i + 1, t) ;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if ( ! string.IsNullOrEmpty( strNonAscii))
                    {
                        strComment = strNonAscii + strComment;
                    }
                }

                return strComment ;
            }
			#endregion
		}





		/// <summary>
		/// Results of GetInstrruction; END_OF_FILE is 0 and OK is 1, and the negative values report
		/// bad arguments.
		/// </summary>
		public enum RetCodeGetInstrruction
		{
			END_OF_FILE = 0,
			OK = 1,
			INV_MPL = -1,
			INV_INDEX = -2,
		};
		#endregion





		/// <summary>
		/// Each constructor creates this logger before any other step, so HasErrors and ErrorList_
		/// can be read even after an early return.
		/// </summary>
		private MPErrorLoger errorLogger_ ;
	}
}
