/*
 * Subtracts rout breps from a stock brep and keeps the result in FinalBrep. Subtract first calls
 * PrepareForSubtraction, which groups intersecting routs and finds groups whose curves match
 * another group. It also unions breps, but only for one representative per match set, and copies
 * the result to the other groups through the stored transform. SubtractFromStock then passes the
 * stock and the groups that still have breps through each subtractor in turn, carrying the stock
 * forward. Pieces a subtractor reports as failed are collected and retried one by one against
 * FinalBrep. These steps share intersectingRoutGroups, equalRoutGroups and Failed, so they must
 * run in this order.
 */
namespace Cnc.Shared
{
	using Loggers;
	using Rhino.Geometry;
	using Subtraction;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

	public class SubtractionGroup
	{
        public Guid Guid { get; set; }
        public Brep FinalBrep { get; set; }
		public Brep Stock { get; set; }
		public List<Brep> Failed { get; set; } = new List<Brep>();
		protected readonly List<IRout> simpleRouts;
		protected readonly List<IRout> complexRouts;
		protected readonly List<ISubtractor> subtractors = new List<ISubtractor>();
        /// <summary>
        /// Keys are indices of representative groups in intersectingRoutGroups. Each value maps
        /// indices of matching groups to the transform from the representative, or is null when the
        /// representative matched nothing.
        /// </summary>
        protected readonly ConcurrentDictionary<int, ConcurrentDictionary<int, CncTransform>> equalRoutGroups = new ConcurrentDictionary<int, ConcurrentDictionary<int, CncTransform>>();
		protected List<RoutGroup> intersectingRoutGroups;
		protected double tolerance;
		protected IDebugLogger logger;
        private List<IRout> NonStockRouts
        {
	        get
	        {
		        var nonStockRouts = new List<IRout>();
				nonStockRouts.AddRange(this.simpleRouts);
		        nonStockRouts.AddRange(this.complexRouts);
		        return nonStockRouts;
	        }
        }

		public SubtractionGroup(
			Brep stock,
			List<IRout> simpleRouts,
			List<IRout> complexRouts,
			Guid guid,
			List<ISubtractor> subtractors,
			double tolerance,
			IDebugLogger logger )
		{
			this.Stock = stock;
			this.simpleRouts = simpleRouts;
			this.complexRouts = complexRouts;
			this.Guid = guid;
			// Replaces the initializer list with the caller's list, so later changes to that list
			// are seen here.
			this.subtractors = subtractors;
			// Starts equal to the stock so that, if nothing gets subtracted, the result is the
			// unchanged stock.
			this.FinalBrep = stock;
			this.Failed = new List<Brep>();
			this.tolerance = tolerance;
			this.logger = logger;
		}

		public Result Subtract()
		{
			// With no valid routs in either list, this reports success and leaves FinalBrep as the
			// stock.
			if( !( this.simpleRouts.ContainsValidItems() || this.complexRouts.ContainsValidItems() ) )
				return new Result( true );

			this.PrepareForSubtraction();
			var result = this.SubtractFromStock( this.subtractors.Count );
			if( !result.Success )
				return result;

			// The retry runs only after a successful pass, and its failure adds an info message
			// without changing Success.
			if( !this.RetryIndividualFailedBreps() )
				result.Info.Add( $"Unable to retry {this.Failed.Count()} failed breps" );

			return result;
		}

		protected void PrepareForSubtraction()
		{
			this.logger?.PreservePreviousLayers();
			// Simple and complex routs are grouped together, limited by the stock's Z range.
			this.intersectingRoutGroups =
				this.NonStockRouts.FindIntersectingRoutGroups(
					this.Stock.MaxZRange(),
					tolerance,
					logger );

			for( int i = 0; i < this.intersectingRoutGroups.Count(); i++ )
			{
				logger?.Log(
					intersectingRoutGroups[i].CncCurveGroup.GetFlattedCncCurveList().Select( cnc => cnc.Curve ),
					$"Curves for intersectingRoutGroups #{i + 1}" );

				logger?.Log(
					intersectingRoutGroups[i].Breps,
					$"Breps for intersectingRoutGroups #{i + 1}" );
			}

			// Each index is either made a representative or claimed by an earlier one. For
			// example, with groups 0, 1 and 2 where 0 matches 2, the keys become {0: {2: tx}, 1:
			// null} and 2 is skipped.
			var matchedIndices = new ProtectedList<int>();
			for( int i = 0; i < this.intersectingRoutGroups.Count(); i++ )
			{
				if( matchedIndices.Contains( i ) )
					continue;

				// Groups without valid curves never become keys, so they are neither unioned nor
				// copied.
				if( !this.intersectingRoutGroups[i].CncCurveGroup.CncCurves.ContainsValidItems() )
				{
					matchedIndices.Add( i );
					continue;
				}

				// Registers i as a representative even when no match is found later.
				this.equalRoutGroups.TryAdd( i, null );

				// Every index below i is already in matchedIndices here, so only higher indices
				// can still match.
				for( int j = 0; j < this.intersectingRoutGroups.Count(); j++ )
				{
					if( i == j )
						continue;

					if( matchedIndices.Contains( j ) )
						continue;

					var comparer = new CncCurveGroupComparer(
						this.intersectingRoutGroups[i].CncCurveGroup,
						this.intersectingRoutGroups[j].CncCurveGroup );

					if( comparer.Compare( tolerance ) )
					{
                        if( this.equalRoutGroups[i] == null )
                            this.equalRoutGroups[i] = new ConcurrentDictionary<int, CncTransform>();

                        this.equalRoutGroups[i].TryAdd( j, comparer.TxAToB );

						matchedIndices.Add( j );
					}
				}

				matchedIndices.Add( i );
			}

			this.GroupBooleanUnions();
		}

		// Virtual methods can be over-ridden in future implementations of SubtractionGroup
		protected virtual void GroupBooleanUnions()
		{
            // ConcurrentDictionary key order is not guaranteed, so the log numbering may not
            // follow group index order.
            var arrangedRoutGrps = this.equalRoutGroups.Keys.Select( i => this.intersectingRoutGroups[i] ).ToList();

            // A pass is repeated only when the total NumFinal drops during it, for example from 5
            // to 4. The loop ends once every group is all final or the total holds or rises.
            int numUnionsFailed = 0;
            int numLoop = 0;
            do
            {
                numUnionsFailed = 0;
                numLoop++;

                for( int i = 0; i < arrangedRoutGrps.Count(); i++ )
                    this.logger?.Log( arrangedRoutGrps[i].Breps, $"GroupBooleanUnions loop #{numLoop} routGroup #{i+1} before union" );

                var curNumFinal = arrangedRoutGrps.Sum( jg => jg.NumFinal() );

                Parallel.ForEach( arrangedRoutGrps, g => g.Union() );

                for( int i = 0; i < arrangedRoutGrps.Count(); i++ )
                    this.logger?.Log( arrangedRoutGrps[i].Breps, $"GroupBooleanUnions loop #{numLoop} routGroup #{i+1} after union" );

                if( arrangedRoutGrps.All( jg => jg.IsAllFinal() ) )
                    break;

                if( arrangedRoutGrps.Sum( jg => jg.NumFinal() ) < curNumFinal )
                    numUnionsFailed++;

                logger?.Log( arrangedRoutGrps.SelectMany( jg => jg.Breps ), $"SubGroup Union loop #{numLoop} after union" );
            }
            while( numUnionsFailed > 0 );

            foreach( var i in this.equalRoutGroups.Keys )
            {
                logger?.Log( this.intersectingRoutGroups[i].Breps, $"Int Rout Grp[{i}] Brep" );
				// Each matched group gets a single brep, the transform applied to the
				// representative's first brep only.
				if( this.equalRoutGroups[i] != null )
				{
					foreach( var j in this.equalRoutGroups[i].Keys )
					{
	                    this.intersectingRoutGroups[j].Breps = new List<Brep>() {
		                    ( this.equalRoutGroups[i][j] ).Apply( this.intersectingRoutGroups[i].Breps.First() )
	                    };
	                    logger?.Log( this.intersectingRoutGroups[j].Breps, $"Int Rout Grp[{j}] Translated Brep" );
					}
				}
            }
		}

		Result SubtractFromStock(int? maxNumSubtractors = null )
		{
			var stock = this.Stock;
			var msgs = new List<string>();
			// Each subtractor receives the stock left by the last successful one, together with
			// only the groups that still have valid breps.
			for( int i = 0; i < this.subtractors.Count(); i++ )
			{
				this.subtractors[i].Add( stock, this.intersectingRoutGroups.Where( g => g.Breps.ContainsValidItems() ) );

				var result = this.subtractors[i].SubtractFromStock();
				if( result.Success )
				{
					stock = this.subtractors[i].FinalBrep;
					// Pieces the method could not subtract are kept for the retry.
					this.Failed.AddRange( this.subtractors[i].Failed );
					// The loop finishes early once every group's brep list is empty.
					if( this.intersectingRoutGroups.All( irg => irg.Breps.Count() == 0 ) )
					{
						this.FinalBrep = stock;

						msgs.Add( $"Subtraction completed after method #{i + 1}" );
						return new Result( true, msgs );
					}
					else if( maxNumSubtractors.HasValue && i == maxNumSubtractors.Value )
					{
                        msgs.Add( $"Unable to make 3D solid without using RhinoContext" );
                        return new Result( false, msgs );
					}

					this.logger?.Log( this.intersectingRoutGroups.SelectMany( g => g.Breps ), $"LEFTOVER #{i + 1}" );
				}
				else
				{
					// Errors are tagged with the 1-based method number, so i = 1 gives "Error in
					// method #2: ...".
					msgs.AddRange( result.Errors.Select( e => $"Error in method #{i + 1}: {e}" ) );
				}
			}

			msgs.Add( "All subtraction methods exhausted" );
			// Running out of methods still counts as success and keeps the cuts made so far;
			// leftover pieces show up only in the log and messages.
			this.FinalBrep = stock;
			return new Result( true, msgs );
		}

		/// <summary>
		/// Each failed brep is subtracted alone from the current FinalBrep, and a result is kept
		/// only if it holds a valid solid, taking its first brep. Failed is replaced by the pieces
		/// that still failed, and the method returns true when none of those is valid.
		/// </summary>
		bool RetryIndividualFailedBreps()
		{
			if( this.Failed.Count() > 0 )
			{
				this.logger?.Log( this.Failed, "SubGroup single subtraction: before" );

				var remainingFailedList = new List<Brep>();
				for( int i = 0; i < this.Failed.Count(); i++ )
				{
					var breps = this.FinalBrep.SubtractBrep( this.Failed[i], this.tolerance, this.logger );
					if( breps.ContainsValidSolidBreps() )
						this.FinalBrep = breps[0];
					else
						remainingFailedList.Add( this.Failed[i] );
				}

                this.Failed = remainingFailedList;
				this.logger?.Log( remainingFailedList, "SubGroup single subtraction: after" );
				return !remainingFailedList.ContainsValidItems();
			}
			else
			{
                return true;
			}
		}
    }
}
