/*
 * The phone apps page, put in again whenever the toast page is. Nothing in the toolkit calls into
 * it or hears from it, so it holds nothing yet.
 */
