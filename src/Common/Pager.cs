/*
 * Tracks paging over a continuation-token listing, where pages become reachable only in order.
 * Page 1 needs no token, each token recorded for page n opens page n+1, and an empty token marks
 * the last page. SetPageNumber is the only place tokens are recorded, so each fetched page must be
 * reported through it before the next page becomes available.
 */
using System;
using System.Collections.Generic;

namespace Bratalor.Central.Store.Domain.Common
{
    public class Pager
    {
        public Pager() => Reset();

        public int PageNumber { get; set; }

        /// <summary>
        /// Entry i holds the token for page i+2. For example, after pages 1 and 2 report tokens "a"
        /// and "b", page 3 is fetched with "b".
        /// </summary>
        private List<string> pageContinuationTokens;

        public void Reset()
        {
            PageNumber = 1;
            pageContinuationTokens = new List<string>();
            LastPageFound = false;
        }

        public bool LastPageFound { get; private set; }


        public int? LastPageNumber
        {
            get
            {
                if (!LastPageFound)
                {
                    return null;
                }

                // Once the end is known, pages run from 1 to the token count plus 1, so with two
                // tokens page 3 is the last.
                return pageContinuationTokens.Count + 1;
            }
        }

        public string GetContinuationToken(int pageNumber)
        {
            if (!IsPageAvailable(pageNumber))
            {
                throw new ArgumentOutOfRangeException(nameof(pageNumber));
            }

            var pageIndex = pageNumber - 1;

            return pageIndex == 0 ? null : pageContinuationTokens[pageIndex - 1];
        }

        public bool IsPageAvailable(int pageNumber)
        {
            var pageIndex = pageNumber - 1;

            if (pageIndex < 0)
            {
                return false;
            }

            if (pageIndex > 0 && pageIndex > pageContinuationTokens.Count)
            {
                return false;
            }

            return true;
        }

        public void SetPageNumber(int pageNumber, string continuationToken)
        {
            var pageIndex = pageNumber - 1;

            if (pageIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pageIndex));
            }

            // Only the frontier page records anything. Revisiting an earlier page or jumping past
            // the frontier just moves PageNumber, and once the last page is found no more tokens
            // are added.
            if (!LastPageFound && pageIndex == pageContinuationTokens.Count)
            {
                if (string.IsNullOrEmpty(continuationToken))
                {
                    LastPageFound = true;
                }
                else
                {
                    pageContinuationTokens.Add(continuationToken);
                }
            }

            PageNumber = pageNumber;
        }

        public bool HasPreviousPage => IsPageAvailable(PageNumber - 1);

        public bool HasNextPage => IsPageAvailable(PageNumber + 1);

        public bool AllowNavigateToFirstPage => PageNumber != 1;

        public bool AllowNavigateToLastPage => LastPageNumber.HasValue && LastPageNumber != PageNumber;
    }
}
